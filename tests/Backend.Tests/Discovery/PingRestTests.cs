using System.Collections.Concurrent;
using System.Collections.Generic;
using PingRest;
using Xunit;

namespace Backend.Tests.Discovery
{
    /// <summary>
    /// Job 18: PingRestDeviceDiscovery.Refresh over the test namespace's /24 (host 10.99.0.1,
    /// neighbour 10.99.0.2, the NAS stand-in on 10.99.0.13).
    /// </summary>
    public class PingRestTests
    {
        private const string Nas = "10.99.0.13";

        private static ConcurrentDictionary<string, Device> Refresh(List<string> models, bool stopOnFirst = false)
        {
            ConcurrentDictionary<string, Device> found = new ConcurrentDictionary<string, Device>();
            PingRestDeviceDiscovery discovery = new PingRestDeviceDiscovery(models);
            discovery.DeviceAdded += d =>
            {
                found[d.IPAddress] = d;
                if (stopOnFirst)
                {
                    discovery.Stop();
                }
            };
            discovery.Refresh(2000);
            return found;
        }

        [Fact]
        public void Job18_RefreshReportsHostNeighbourAndNasFilteredByModel()
        {
            using (new NasStandIn(Nas))
            {
                ConcurrentDictionary<string, Device> found = Refresh(new List<string> { "lt4a", "kc2a" });
                Assert.Equal(new Network.Dns().GetHostName(), found["10.99.0.1"].HostName);
                Assert.False(found["10.99.0.1"].RESTFailed);
                Assert.True(found["10.99.0.2"].RESTFailed);
                Assert.Equal("", found["10.99.0.2"].ModelNumber);
                Device nas = found[Nas];
                Assert.False(nas.RESTFailed);
                Assert.Equal("KC2A", nas.ModelNumber);
                Assert.Equal("WDMyCloudEX2", nas.Type);
                Assert.Equal("NasStandIn", nas.HostName);
                Assert.Equal("WX0A63000D", nas.SerialNumber);
                Assert.False(found.ContainsKey("10.99.0.100") || found.ContainsKey("10.99.0.254"));

                found = Refresh(new List<string> { "LT4A" });
                Assert.False(found.ContainsKey(Nas));
                Assert.True(found.ContainsKey("10.99.0.1") && found["10.99.0.2"].RESTFailed);

                found = Refresh(null, true);
                Assert.Equal(new[] { "10.99.0.1" }, found.Keys);
            }
        }
    }
}
