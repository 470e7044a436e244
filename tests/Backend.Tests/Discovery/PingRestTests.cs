/*
 * Runs whole discovery passes while NasStandIn answers on one address, and checks which addresses
 * are reported, which carry REST facts, and how the model filter and an early Stop change the
 * result. The Refresh helper gathers every DeviceAdded event of one pass and returns them once
 * Refresh comes back.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using PingRest;
using Xunit;

namespace Backend.Tests.Discovery
{
    /// <summary>
    /// Job 18: PingRestDeviceDiscovery.Refresh over the test namespace's /24 (host 10.99.0.1 with
    /// the stand-in addresses 10.99.0.10-19, neighbour 10.99.0.2, the NAS stand-in on 10.99.0.13).
    /// </summary>
    public class PingRestTests
    {
        private const string Nas = "10.99.0.13";

        private static Device[] Refresh(List<string> models, bool stopOnFirst = false)
        {
            // A ConcurrentQueue lets DeviceAdded enqueue from whatever thread raises it without a
            // lock.
            ConcurrentQueue<Device> found = new ConcurrentQueue<Device>();
            PingRestDeviceDiscovery discovery = new PingRestDeviceDiscovery(models);
            discovery.DeviceAdded += d =>
            {
                found.Enqueue(d);
                if (stopOnFirst)
                {
                    // Stopping inside the handler ends the pass after the first device, which the
                    // null-filter call at the end relies on.
                    discovery.Stop();
                }
            };
            discovery.Refresh(2000);
            return found.ToArray();
        }

        [Fact]
        public void Job18_RefreshReportsHostNeighbourAndNasFilteredByModel()
        {
            using (new NasStandIn(Nas))
            {
                // The filter entries are lower case while the device reports KC2A, so the model
                // filter ignores case.
                Device[] found = Refresh(new List<string> { "lt4a", "kc2a" });
                string hostName = new global::Network.Dns().GetHostName();
                Assert.Contains(found, d => d.IPAddress == "10.99.0.1" && d.HostName == hostName && !d.RESTFailed);
                Device neighbour = Assert.Single(found, d => d.IPAddress == "10.99.0.2");
                Assert.True(neighbour.RESTFailed);
                // A neighbour that answers no REST call is still reported, flagged RESTFailed and
                // with an empty model number.
                Assert.Equal("", neighbour.ModelNumber);
                Device nas = Assert.Single(found, d => d.IPAddress == Nas && d.ModelNumber == "KC2A");
                Assert.False(nas.RESTFailed);
                Assert.Equal("WDMyCloudEX2", nas.Type);
                Assert.Equal("NasStandIn", nas.HostName);
                Assert.Equal("WX0A63000D", nas.SerialNumber);
                Assert.DoesNotContain(found, d => d.IPAddress == "10.99.0.100" || d.IPAddress == "10.99.0.254");

                // With only the other model listed the NAS is dropped, yet the REST-failed
                // neighbour stays, so the filter keeps devices that have no model number.
                found = Refresh(new List<string> { "LT4A" });
                Assert.DoesNotContain(found, d => d.IPAddress == Nas && d.ModelNumber == "KC2A");
                Assert.Contains(found, d => d.IPAddress == "10.99.0.2" && d.RESTFailed);

                Assert.Single(Refresh(null, true));
            }
        }
    }
}
