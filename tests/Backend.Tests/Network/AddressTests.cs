/*
 * Exercises the Network helpers on the machine's own interfaces: DNS lookups and address lists for
 * the host's /24, the single Ethernet adaptor, ping replies and timeouts, the kernel ARP table,
 * and plain address parsing and formatting. Some tests change live neighbour entries and links
 * with the ip command, so the run needs the rights for that.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Xunit;
using Arp = Network.Arp;
using NetworkInterfaces = Network.NetworkInterfaces;

namespace Backend.Tests.Network
{
    public class AddressTests
    {
        [Fact]
        public void DnsFindsTheHostAndTheAddressesAroundIt()
        {
            var dns = new global::Network.Dns();
            IPAddress host = IPAddress.Parse("10.99.0.1");
            string hostName = dns.GetHostName();

            Assert.Contains("10.99.0.1", dns.GetHostIPAddresses());
            Assert.Contains(host, dns.GetIPAddressesOfHostname(hostName));
            Assert.Equal(hostName, dns.GetHostnameByIpAddress("10.99.0.1"));
            // Both addresses share one /24, so their identical masks collapse into a single entry.
            Assert.Equal(new[] { IPAddress.Parse("255.255.255.0") }, dns.GetSubnetMasks(new List<IPAddress> { host, IPAddress.Parse("10.99.0.250") }));
            // An unresolvable name gives null from GetHostEntry and an empty list, not an
            // exception, from GetIPAddressesOfHostname.
            Assert.Null(dns.GetHostEntry("no-such-host.invalid"));
            Assert.Empty(dns.GetIPAddressesOfHostname("no-such-host.invalid"));

            var ipList = new List<string> { "earlier" };
            // The return equals the list's count afterwards: one earlier entry plus the 253 hosts
            // other than the host itself, which true skips; the second call adds all 254 hosts to
            // an empty list.
            Assert.Equal(254, dns.AddToIPList(host, ipList, true));
            Assert.Equal("10.99.0.2", ipList[1]);
            Assert.Equal("10.99.0.254", ipList[253]);
            Assert.DoesNotContain("10.99.0.1", ipList);
            ipList.Clear();
            Assert.Equal(254, dns.AddToIPList(host, ipList));
            Assert.Equal("10.99.0.1", ipList[0]);
        }

        [Fact]
        public void EthernetAdaptorHasItsAddressMaskAndMac()
        {
            var adapter = Assert.Single(NetworkInterfaces.GetEthernetAdaptors());

            Assert.Equal(NetworkInterfaceType.Ethernet.ToString(), adapter.Type);
            Assert.False(adapter.IsWireless);
            // The MAC is compared with the kernel's sysfs text, so the adaptor must report it in
            // that same lower-case colon form.
            Assert.Equal(File.ReadAllText("/sys/class/net/" + adapter.Name + "/address").Trim(), adapter.MACAddress);
            Assert.Equal(adapter.IPAddresses.Count, adapter.SubnetMasks.Count);
            // SubnetMasks runs parallel to IPAddresses, so a mask is found by the index of its
            // address.
            Assert.Equal("255.255.255.0", adapter.SubnetMasks[adapter.IPAddresses.IndexOf("10.99.0.1")]);
            Assert.Contains("10.99.0.19", adapter.IPAddresses);
            Assert.Contains("IPv4", adapter.Versions);
        }

        [Fact]
        public void PingReachesTheNeighbourAndTimesOutOnAnUnusedAddress()
        {
            global::Network.IPing ping = new global::Network.Ping();

            Assert.Equal(IPStatus.Success, ping.Send("10.99.0.2", 2000));
            // A neighbour entry that earlier scans left failed would answer unreachable at once.
            System.Diagnostics.Process.Start("ip", "neigh flush to 10.99.0.3").WaitForExit();
            Assert.Equal(IPStatus.TimedOut, ping.Send("10.99.0.3", 500));
        }

        [Fact]
        public void ArpListsTheNeighbourWithItsMacAndOnlyDynamicEntries()
        {
            new global::Network.Ping().Send("10.99.0.2", 2000);
            // A short ping to an unused address leaves an incomplete neighbour entry that
            // GetDeviceList has to skip.
            new global::Network.Ping().Send("10.99.0.4", 200);
            // In /proc/net/arp lines, field 3 is the MAC and field 5 the interface name.
            string[] neighbour = File.ReadAllLines("/proc/net/arp").First(o => o.StartsWith("10.99.0.2 ")).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A permanent entry is added so the test can show that static entries are left out.
            Ip("neigh replace 10.99.0.5 lladdr 02:00:00:00:00:05 nud permanent dev " + neighbour[5]);
            // 10.99.0.6 is a neighbour on two interfaces.
            Ip("link add arpdup0 type veth peer name arpdup1");
            Ip("link set arpdup0 up");
            Ip("neigh replace 10.99.0.6 lladdr 02:00:00:00:00:06 nud reachable dev arpdup0");
            Ip("neigh replace 10.99.0.6 lladdr 02:00:00:00:00:16 nud reachable dev " + neighbour[5]);

            Dictionary<string, string> devices;
            try
            {
                // The finally block removes the extra link and entry even if GetDeviceList throws;
                // deleting one end of a veth pair removes its peer too.
                devices = Arp.GetDeviceList();
            }
            finally
            {
                Ip("link del arpdup0");
                Ip("neigh del 10.99.0.6 dev " + neighbour[5]);
            }

            // GetDeviceList keys entries by address and gives MACs in upper case; the address seen
            // on two interfaces still appears once as a key.
            Assert.Equal(neighbour[3].ToUpperInvariant(), devices["10.99.0.2"]);
            Assert.DoesNotContain("10.99.0.4", devices.Keys);
            Assert.DoesNotContain("10.99.0.5", devices.Keys);
            Assert.Contains("10.99.0.6", devices.Keys);
        }

        private static void Ip(string arguments)
        {
            using (var ip = System.Diagnostics.Process.Start("ip", arguments))
            {
                ip.WaitForExit();
            }
        }

        [Fact]
        public void AddressRulesAndFormatting()
        {
            Assert.True(NetworkInterfaces.IsIPv6("fe80::1"));
            // A bare host name also passes IsIPv6, while an IPv4-mapped IPv6 address fails IsIPv4.
            Assert.True(NetworkInterfaces.IsIPv6("nas"));
            Assert.False(NetworkInterfaces.IsIPv6("10.99.0.1"));
            Assert.True(NetworkInterfaces.IsIPv4("10.99.0.1"));
            Assert.False(NetworkInterfaces.IsIPv4("::ffff:10.99.0.1"));
            Assert.True(NetworkInterfaces.OnSameSubnet("10.99.0.1", "10.99.0.200"));
            Assert.False(NetworkInterfaces.OnSameSubnet("10.99.0.1", "10.99.1.1"));
            Assert.False(NetworkInterfaces.OnSameSubnet("10.99.0.1", "nas"));

            // The dword is read little-endian from the bytes, and the dotted string keeps the
            // bytes in memory order.
            Assert.Equal("200.168.1.192", Arp.IpAddressDwordToString(BitConverter.ToInt32(new byte[] { 200, 168, 1, 192 }, 0)));
            // Only the first three bytes of the buffer are formatted, in upper case, whereas
            // WLAN.FormatMACAddress below uses lower case.
            Assert.Equal("0A:1B:FF", Arp.MacAddressBytesToString(new byte[] { 0x0a, 0x1b, 0xff, 0, 0, 0, 0, 0 }, 3));
            Assert.Equal("0a:1b:ff:00:01:02", global::Network.WLAN.FormatMACAddress(new byte[] { 0x0a, 0x1b, 0xff, 0, 1, 2 }));
            Assert.Equal("192.168.1.7", new global::Network.Dns().IPAddressToString(IPAddress.Parse("192.168.1.7")));
        }
    }
}
