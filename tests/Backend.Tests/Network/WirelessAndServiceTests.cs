/*
 * Builds fake wireless interfaces with WlanClient.Register and reads them back through
 * WLAN.GetWlanProperties to check the SSID, rate, security and signal strings, then checks
 * WinNTServices against an init script this class writes and a process that carries the service's
 * name. xUnit makes a new instance for each test, so each test gets its own script from the
 * constructor and loses it in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Network;
using WiFi;
using WiFi.Wlan;
using Xunit;

namespace Backend.Tests.Network
{
    public sealed class WirelessAndServiceTests : IDisposable
    {
        /// <summary>
        /// The process id in the name keeps concurrent test runs from sharing one script.
        /// </summary>
        private static readonly string InitScript = "/etc/init.d/bsvc" + Environment.ProcessId;

        public WirelessAndServiceTests()
        {
            Directory.CreateDirectory("/etc/init.d");
            File.WriteAllText(InitScript, "#!/bin/sh\n");
        }

        public void Dispose()
        {
            File.Delete(InitScript);
        }

        private static WlanAvailableNetwork Available(string ssid, bool secured, Dot11AuthAlgorithm auth, uint quality)
        {
            var network = new WlanAvailableNetwork { securityEnabled = secured, dot11DefaultAuthAlgorithm = auth, wlanSignalQuality = quality };
            // Two NUL bytes pad the SSID buffer, so only SSIDLength marks where the name ends.
            network.dot11Ssid.SSID = Encoding.ASCII.GetBytes(ssid + "\0\0");
            network.dot11Ssid.SSIDLength = (uint)ssid.Length;
            return network;
        }

        private static WLAN.Properties Registered(WlanInterfaceState state, params WlanAvailableNetwork[] networks)
        {
            var connection = new WlanConnectionAttributes { isState = state };
            connection.wlanAssociationAttributes.dot11Ssid = Available("Home", false, 0, 0).dot11Ssid;
            // Rates are in thousands: 54000 and 27999 become 54/27, so the division truncates
            // rather than rounds.
            connection.wlanAssociationAttributes.txRate = 54000;
            connection.wlanAssociationAttributes.rxRate = 27999;
            string guid = Guid.NewGuid().ToString("B");
            WlanClient.Register(new WlanClient.WlanInterface(guid, connection, networks));
            // The GUID is registered in lower case and looked up in upper case, so the lookup
            // ignores its case.
            return WLAN.GetWlanProperties(guid.ToUpperInvariant(), "02:00:00:00:00:01");
        }

        [Fact]
        public void WlanPropertiesOfARegisteredInterface()
        {
            WLAN.Properties props = Registered(WlanInterfaceState.Connected,
                Available("Other", true, Dot11AuthAlgorithm.WPA, 90), Available("HOME", true, Dot11AuthAlgorithm.RSNA_PSK, 70));

            // Security comes from the listed network whose name matches the associated SSID
            // ignoring case, here HOME with RSNA_PSK, not from the first or strongest network.
            Assert.Equal("Home", props.SSID);
            Assert.Equal("54/27", props.XferRate);
            Assert.True(props.Connected);
            Assert.Equal("WPA2 PSK", props.Security);
            // The dBm figure is quality / 2 - 100: 70 gives -65, 0 gives -100 and 100 gives -50.
            Assert.Equal("70% (-65dbm)", props.SignalStrength);
        }

        [Fact]
        public void WlanSecurityAndSignalStrings()
        {
            var expected = new Dictionary<Dot11AuthAlgorithm, string>
            {
                { Dot11AuthAlgorithm.IEEE80211_Open, "Open" }, { Dot11AuthAlgorithm.IEEE80211_SharedKey, "WEP" },
                { Dot11AuthAlgorithm.WPA, "WPA" }, { Dot11AuthAlgorithm.WPA_PSK, "WPA PSK" },
                { Dot11AuthAlgorithm.RSNA, "WPA2" }, { (Dot11AuthAlgorithm)5, "(unknown)" },
            };
            foreach (var pair in expected)
            {
                Assert.Equal(pair.Value, Registered(WlanInterfaceState.Connected, Available("Home", true, pair.Key, 50)).Security);
            }

            // State 0 is not Connected, and an unsecured network reads Open whatever its auth
            // algorithm.
            WLAN.Properties open = Registered(0, Available("Home", false, Dot11AuthAlgorithm.RSNA, 0));
            Assert.Equal("Open", open.Security);
            Assert.Equal("0% (-100dbm)", open.SignalStrength);
            Assert.False(open.Connected);
            Assert.Equal("100% (-50dbm)", Registered(0, Available("Home", true, Dot11AuthAlgorithm.RSNA, 100)).SignalStrength);
            // Homer is not the associated SSID, so no network matches and Security stays null.
            Assert.Null(Registered(0, Available("Homer", true, Dot11AuthAlgorithm.RSNA, 100)).Security);

            // An unregistered GUID still gives a Properties object, just with a null SSID.
            WLAN.Properties missing = WLAN.GetWlanProperties(Guid.NewGuid().ToString("B"), "02:00:00:00:00:01");
            Assert.Null(missing.SSID);
            Assert.False(missing.Connected);
        }

        private static string IdleInitScript()
        {
            return Path.GetFileName(InitScript);
        }

        [Fact]
        public void InterestedServicesMarkInstalledAndMissing()
        {
            string installed = IdleInitScript();

            // The name is passed upper-cased yet matches, and ServiceName reports the script's own
            // case.
            List<NetworkService> services = WinNTServices.GetInterestedServices(new List<string> { installed.ToUpperInvariant(), "no-such-service" });

            Assert.True(services[0].IsInstalled);
            Assert.Equal(installed, services[0].ServiceController.ServiceName);
            Assert.False(services[1].IsInstalled);
        }

        [Fact]
        public void NetworkServiceStatusStrings()
        {
            string installed = IdleInitScript();
            NetworkService missing = WinNTServices.GetInterestedServices(new List<string> { "no-such-service" })[0];
            NetworkService stopped = WinNTServices.GetInterestedServices(new List<string> { installed })[0];

            Assert.Equal("Not Installed", missing.Status);
            // AsString pads the name, install and running columns to 20, 15 and 15 characters.
            Assert.Equal(string.Format("{0,-20} {1,-15} {2,-15}", "no-such-service", "Not Installed", ""), missing.AsString);
            Assert.Equal("Stopped", stopped.Status);
            Assert.Equal(string.Format("{0,-20} {1,-15} {2,-15}", installed, "Installed", "Not Running"), stopped.AsString);

            string folder = Directory.CreateTempSubdirectory().FullName;
            string program = Path.Combine(folder, installed);
            // A copy of sleep started under the service's file name makes a process with that
            // name, which is what makes the service read as Running.
            File.Copy("/bin/sleep", program);
            using (Process process = Process.Start(program, "30"))
            {
                try
                {
                    NetworkService running = WinNTServices.GetInterestedServices(new List<string> { installed })[0];
                    Assert.Equal("Running", running.Status);
                    Assert.Equal("Running        ", running.IsRunningAsString);
                    // The object built before the process started still says Stopped, so Status is
                    // fixed when GetInterestedServices runs.
                    Assert.Equal("Stopped", stopped.Status);
                }
                finally
                {
                    process.Kill();
                    Directory.Delete(folder, true);
                }
            }
        }
    }
}
