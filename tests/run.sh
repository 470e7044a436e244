#!/usr/bin/env bash
# Builds the solution, then runs the tests inside two private network namespaces
# (shared/CONVENTIONS.md): A holds the tests and the stand-in devices (10.99.0.1 is the
# host, 10.99.0.10-19 are free for stand-ins), B is the neighbour 10.99.0.2.
set -euo pipefail
cd "$(dirname "$0")/.."

command -v ip >/dev/null || { apt-get update -qq && apt-get install -y -qq iproute2 >/dev/null; }
command -v ping >/dev/null || { apt-get update -qq && apt-get install -y -qq iputils-ping >/dev/null; }
command -v openssl >/dev/null || { apt-get update -qq && apt-get install -y -qq openssl >/dev/null; }

dotnet build Backend.sln -nologo -v q

# BACKEND_NS names the pair, so runs in two checkouts don't meet (at most 9 characters).
NS=${BACKEND_NS:-backend}
A=${NS}_a
B=${NS}_b
cleanup()
{
    ip netns del $A 2>/dev/null || true
    ip netns del $B 2>/dev/null || true
    rm -rf /etc/netns/$A ${CERTS:+"$CERTS"}
}
CERTS=
cleanup
CERTS=$(mktemp -d)
trap cleanup EXIT

ip netns add $A
ip netns add $B
ip link add ${NS}_va type veth peer name ${NS}_vb
ip link set ${NS}_va netns $A
ip link set ${NS}_vb netns $B
ip -n $A link set lo up
ip -n $A addr add 10.99.0.1/24 dev ${NS}_va
for i in $(seq 10 19); do ip -n $A addr add 10.99.0.$i/24 dev ${NS}_va; done
ip -n $A link set ${NS}_va up
ip -n $A route add default dev ${NS}_va
ip -n $B link set lo up
ip -n $B addr add 10.99.0.2/24 dev ${NS}_vb
ip -n $B link set ${NS}_vb up

mkdir -p /etc/netns/$A
printf '127.0.0.1 localhost\n10.99.0.1 %s\n10.99.0.11 central.backend.test\n' "$(hostname)" > /etc/netns/$A/hosts
printf 'nameserver 127.0.0.1\n' > /etc/netns/$A/resolv.conf
ip netns exec $A ping -c 1 -W 2 10.99.0.2 >/dev/null

# The central-server stand-in's certificate, trusted by the test run through SSL_CERT_FILE.
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/CN=central.backend.test" \
    -addext "subjectAltName=DNS:central.backend.test" \
    -keyout "$CERTS/central.key" -out "$CERTS/central.pem" 2>/dev/null
export SSL_CERT_FILE="$CERTS/central.pem" CENTRAL_CERTS="$CERTS"

ip netns exec $A dotnet test tests/Backend.Tests/Backend.Tests.csproj --no-build -nologo "$@"
