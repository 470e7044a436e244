using System;
using System.Diagnostics;
using System.IO;
using WDOrionAPI;
using WDOrionAPI.Serializable;
using Xunit;

namespace Backend.Tests.Central
{
    /// <summary>
    /// Job 17 against the central-server stand-in on central.backend.test (10.99.0.11:443), whose
    /// certificate the test run trusts through SSL_CERT_FILE.
    /// </summary>
    public sealed class CentralServerTests : IDisposable
    {
        private const string Host = "central.backend.test";
        private const string Accounts = @"[{""email"":""owner@example.test"",""password"":""secret"",""deviceUsers"":[
            {""id"":""1001"",""authCode"":""abc123"",""activationCode"":""ACT1"",""device"":{""id"":""77"",""name"":""mycloud"",""serialNo"":""WX1"",
            ""userSubDomain"":""owner1"",""serverDomain"":""remote.backend.test"",""httpPort"":8080,""httpsPort"":8443,""localIp"":""10.99.0.10"",
            ""connection"":1,""type"":""2"",""typeName"":""WDMyCloudEX2"",""localHttpPort"":80,""localHttpsPort"":443}}]}]";

        private readonly Process _Server;

        public CentralServerTests()
        {
            string certs = Environment.GetEnvironmentVariable("CENTRAL_CERTS");
            string accounts = Path.Combine(certs, "accounts.json");
            // The server gets this file's path when it starts, so the accounts must be written
            // first; the ids, codes and ports asserted below all come from it.
            File.WriteAllText(accounts, Accounts);
            _Server = NasStandIn.Start("CentralServer.dll", string.Join(" ", "10.99.0.11", accounts,
                Path.Combine(certs, "central.pem"), Path.Combine(certs, "central.key")), "10.99.0.11", 443);
        }

        public void Dispose()
        {
            NasStandIn.Stop(_Server);
        }

        [Fact]
        public void AccountCallsAndDownloadUrl()
        {
            // Central calls go by host name so that the server certificate, trusted through
            // SSL_CERT_FILE, matches.
            using (OrionCentralServer central = new OrionCentralServer(Host))
            {
                DeviceUserActivation activation = central.ActivateDevice("ACT1");
                Assert.Equal("1001", activation.DeviceUserId);
                Assert.Equal("abc123", activation.DeviceUserAuth);
                Assert.Equal("owner1", activation.DeviceSubdomain);

                DeviceUser user = central.DeviceUser("1001", "abc123");
                Assert.Equal("mycloud", user.Device.Name);
                Assert.Equal(8080u, user.Device.HttpPort);

                // The padded password must still succeed, so the surrounding spaces are not taken
                // as part of it.
                WD2GoDeviceUser[] users = central.GetWD2goDeviceUsers("owner@example.test", " secret ");
                Assert.Single(users);
                Assert.Equal("abc123", users[0].DeviceUserAuthCode);
                Assert.Equal("WX1", users[0].Device.SerialNumber);

                // Passes by not throwing; refused calls throw, as the test below expects.
                central.AuthenticateWD2goAccount("owner@example.test", "secret");
            }

            WDOrionAPI.Orion orion = new WDOrionAPI.Orion(new Uri("http://10.99.0.10/"), "1001", "abc123") { LogoutOnDispose = false };
            foreach (bool isFolder in new[] { false, true })
            {
                // The URL escapes '#' as %23 and ' ' as %20, but the hash is taken over the
                // unescaped text with the auth code in front, e.g.
                // "abc123/api/1.0/rest/file_contents/Public/a#b
                // c?rest_method=GET&device_user_id=1001".
                string request = (isFolder ? "dir_contents" : "file_contents") + "/Public/a#b c?rest_method=GET&device_user_id=1001";
                // The host part is name.subdomain.serverDomain:httpPort from the account, here
                // mycloud.owner1.remote.backend.test:8080, not the local address given to Orion.
                string expected = "http://mycloud.owner1.remote.backend.test:8080/api/1.0/rest/" + request.Replace("#", "%23").Replace(" ", "%20")
                    + "&request_auth_code=" + WDOrionAPI.Orion.ComputeHash("abc123/api/1.0/rest/" + request);
                Assert.Equal(expected, orion.GetDownloadURL("/Public/a#b c", isFolder, Host));
            }
        }

        [Fact]
        public void RefusedAccountsAndAuthCodes()
        {
            using (OrionCentralServer central = new OrionCentralServer(Host))
            {
                // Only that each call fails is pinned, not the exception type.
                Assert.ThrowsAny<Exception>(() => central.AuthenticateWD2goAccount("nobody@example.test", "secret"));
                Assert.ThrowsAny<Exception>(() => central.AuthenticateWD2goAccount("owner@example.test", "wrong"));
                Assert.ThrowsAny<Exception>(() => central.GetWD2goDeviceUsers("owner@example.test", "wrong"));
                Assert.ThrowsAny<Exception>(() => central.DeviceUser("1001", "wrong"));
                Assert.ThrowsAny<Exception>(() => central.ActivateDevice("NOPE"));
            }
        }
    }
}
