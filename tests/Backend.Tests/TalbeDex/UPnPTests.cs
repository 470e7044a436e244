using System;
using System.Collections.Generic;
using System.Threading;
using TalbeDex;
using Xunit;

namespace Backend.Tests.TalbeDex
{
    public class UPnPTests
    {
        private const string Address = "10.99.0.12";
        private const string Ex2Type = "urn:schemas-wd-com:device:WdNAS-DEV_0092:1";
        private const string Udn = "uuid:0000000a-0063-0000-0000-00000000000c";

        /// <summary>
        /// Runs Refresh and returns the devices it reported at this address; finished tells whether
        /// DiscoveryFinished came after all of them.
        /// </summary>
        private static List<Device> Refresh(UPnP upnp, bool doMSearch, bool doNormalUPnP, out bool finished)
        {
            List<Device> found = new List<Device>();
            bool done = false;
            bool addedAfterDone = false;
            // The handler locks found so it stays consistent if events arrive on several threads.
            // Any add seen after DiscoveryFinished sets addedAfterDone, and devices at other
            // addresses are ignored.
            upnp.DeviceAdded += d => { lock (found) { addedAfterDone |= done; if (d.IP == Address) found.Add(d); } };
            upnp.DiscoveryFinished += () => done = true;
            upnp.Refresh(doMSearch, doNormalUPnP);
            // done is read right after Refresh returns, so finished is true only if Refresh raised
            // DiscoveryFinished before returning and no add followed it.
            finished = done && !addedAfterDone;
            return found;
        }

        private static void AssertStandIn(Device device)
        {
            Assert.Equal(Address, device.IP);
            Assert.Equal(Ex2Type, device.Type);
            Assert.Equal(Udn, device.UDN);
            Assert.Equal("NasStandIn", device.FriendlyName);
            Assert.Equal("WDMyCloudEX2", device.ModelName);
            Assert.Equal("KC2A", device.ModelNumber);
            Assert.Equal("WX0A63000C", device.SerialNumber);
            Assert.Equal("http://" + Address + "/upnp/description.xml", device.DocumentURL);
            Assert.Equal("http://" + Address + "/", device.PresentationURLUsingIPAddress);
        }

        [Fact]
        public void RefreshReportsDeviceByMSearchAndByFinderThenFinishes()
        {
            using (new NasStandIn(Address, "--ssdp"))
            {
                bool finished;
                List<Device> found = Refresh(new UPnP { IncludeDeviceTypes = new List<string> { Ex2Type } }, true, false, out finished);
                Assert.Single(found);
                AssertStandIn(found[0]);
                Assert.True(finished);

                found = Refresh(new UPnP { IncludeDeviceTypes = new List<string> { Ex2Type } }, false, true, out finished);
                Assert.Single(found);
                AssertStandIn(found[0]);
                Assert.True(finished);

                Assert.Single(Refresh(new UPnP { IncludeDeviceTypes = new List<string> { Ex2Type } }, true, true, out finished));
            }
        }

        [Fact]
        public void OnlyIncludedAndNotExcludedTypesAreReported()
        {
            using (new NasStandIn(Address, "--ssdp"))
            {
                bool finished;
                List<string> ex2 = new List<string> { Ex2Type };
                Assert.Empty(Refresh(new UPnP { ExcludedDeviceTypes = ex2 }, false, true, out finished));
                Assert.True(finished);
                Assert.Empty(Refresh(new UPnP { IncludeDeviceTypes = ex2, ExcludedDeviceTypes = ex2 }, true, false, out finished));
                Assert.Empty(Refresh(new UPnP { DiscoverDeviceTypes = new[] { "urn:schemas-wd-com:device:WdNAS-DEV_0083:1" } }, true, true, out finished));
                Assert.NotEmpty(Refresh(new UPnP(), true, false, out finished));
            }
        }

        [Fact]
        public void MonitorBroadcastAddsOnAliveAndRemovesOnByeBye()
        {
            UPnP upnp = new UPnP { IncludeDeviceTypes = new List<string> { Ex2Type } };
            Device added = null;
            Device removed = null;
            ManualResetEventSlim addedEvent = new ManualResetEventSlim();
            ManualResetEventSlim removedEvent = new ManualResetEventSlim();
            upnp.DeviceAdded += d => { added = d; addedEvent.Set(); };
            upnp.DeviceRemoved += d => { removed = d; removedEvent.Set(); };
            upnp.MonitorBroadcast();

            NasStandIn nas = new NasStandIn(Address, "--ssdp");
            Assert.True(addedEvent.Wait(10000));
            AssertStandIn(added);
            nas.Dispose();
            Assert.True(removedEvent.Wait(10000));
            Assert.Equal(Udn, removed.UDN);
            // The removed device carries the same IP as the added one, which is how the comparer
            // pairs them.
            Assert.True(Device.IpAddressEqualityComparer.Equals(added, removed));

            addedEvent.Reset();
            using (new NasStandIn(Address, "--ssdp"))
            {
                Assert.True(addedEvent.Wait(10000));
            }
            upnp.Stop();
        }

        [Fact]
        public void SortedListKeepsOrderAndFindsItems()
        {
            SortedList<string> list = new SortedList<string>();
            // InsertSorted returns the index used: "b" then "a" both land at 0 and "c" at 2. A
            // repeated "b" returns its existing index 1 without adding a fourth item.
            Assert.Equal(0, list.InsertSorted("http://b/"));
            Assert.Equal(0, list.InsertSorted("http://a/"));
            Assert.Equal(2, list.InsertSorted("http://c/"));
            Assert.Equal(1, list.InsertSorted("http://b/"));
            Assert.Equal(new[] { "http://a/", "http://b/", "http://c/" }, list);
            Assert.True(list.Contains("http://c/"));
            Assert.False(list.Contains("http://d/"));
        }

        [Fact]
        public void DevicesMatchByIPOrWithoutIPByUdnAndCloneCopies()
        {
            // The comparer matches on IP whatever the UDN is. A device with no IP, such as one
            // parsed from "uuid:1::upnp:rootdevice", matches by the UDN before "::". Two devices
            // with neither IP nor UDN never match.
            Device a = new Device { IP = "10.99.0.5", UDN = "uuid:1" };
            Assert.True(Device.IpAddressEqualityComparer.Equals(a, new Device { IP = "10.99.0.5", UDN = "uuid:2" }));
            Assert.False(Device.IpAddressEqualityComparer.Equals(a, new Device { IP = "10.99.0.6", UDN = "uuid:1" }));
            Assert.True(Device.IpAddressEqualityComparer.Equals(new Device("uuid:1::upnp:rootdevice"), a));
            Assert.False(Device.IpAddressEqualityComparer.Equals(new Device("uuid:2"), a));
            Assert.False(Device.IpAddressEqualityComparer.Equals(new Device(), new Device()));

            // Clone returns a separate object, so setting IsSelected on the copy leaves the
            // original false. Clone of null is null.
            Device copy = Device.Clone(a);
            Assert.NotSame(a, copy);
            Assert.Equal("10.99.0.5", copy.IP);
            copy.IsSelected = true;
            Assert.False(a.IsSelected);
            Assert.Null(Device.Clone(null));
        }
    }
}
