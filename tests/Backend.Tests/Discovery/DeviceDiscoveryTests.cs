using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BriroTor;
using TalbeDex;
using Xunit;

namespace Backend.Tests.Discovery
{
    /// <summary>
    /// Jobs 21 and 22: DeviceDiscovery and its engines against the NAS stand-in on 10.99.0.13. The
    /// enhanced engine can be set up once per process, so only Job21 asks for it.
    /// </summary>
    public class DeviceDiscoveryTests
    {
        private const string Nas = "10.99.0.13";
        private static readonly string Folder = Path.Combine(Path.GetTempPath(), "discovery-tests");

        /// <summary>
        /// A DeviceDiscovery without engines, fed the way its engines feed it.
        /// </summary>
        private class Fed : DeviceDiscovery
        {
            /// <summary>
            /// No engine runs, so devices arrive only through Add and a round ends only through
            /// Finish.
            /// </summary>
            public Fed() : base(false, false, false, Folder, Folder, false)
            {
            }

            public void Add(Device device)
            {
                OnDeviceAdded(device);
            }

            public void Finish()
            {
                OnDiscoveryFinished();
            }
        }

        /// <summary>
        /// Engines load PingRest.dll and TalbeDex.dll from the working directory, so runs start in
        /// the output folder.
        /// </summary>
        private static DeviceDiscovery Create(bool enhanced, bool upnp, bool pingRest, bool continuous)
        {
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            WDLog.Logger logger = new WDLog.Logger(WDLog.LogType.FILE_ONLY, null, "Backend.Tests", "discovery.log", Folder, 1);
            return new DeviceDiscovery(enhanced, upnp, pingRest, Folder, Folder, true, logger, continuous);
        }

        private static void WaitUntil(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                // Fails after 60 seconds instead of hanging the run.
                Assert.True(watch.Elapsed.TotalSeconds < 60, "timed out");
                Thread.Sleep(50);
            }
        }

        private static List<Device> NextRound(BlockingCollection<List<Device>> rounds)
        {
            List<Device> round;
            // Waits up to 60 seconds for the next finished round.
            Assert.True(rounds.TryTake(out round, 60000), "no round finished");
            return round;
        }

        private static string[] Ips(IEnumerable<Device> devices)
        {
            return devices.Select(d => d.IP).ToArray();
        }

        [Fact]
        public void Job21_EnginesMergeByIpAndRoundsDropDevicesNotSeenAgain()
        {
            DeviceDiscovery discovery = Create(true, true, true, false);
            // The version string names the three engines in this fixed order.
            Assert.Equal("EDE 1.0.0.0, TalbeDex 1.0.0.0, PingRest 1.0.0.0", discovery.DiscoveryEngineVersion);
            // A second, UPnP-only instance that scans continuously; its rounds are collected apart
            // from the one-shot scan above.
            DeviceDiscovery upnp = Create(false, true, false, true);
            BlockingCollection<List<Device>> rounds = new BlockingCollection<List<Device>>();
            upnp.SubscribeToDiscoveryEvents(rounds, (s, e) =>
            {
                // An event while IsScanning is false marks the end of a round; devices are cloned
                // so later merges and drops leave a stored round unchanged.
                if (!upnp.IsScanning)
                {
                    rounds.Add(upnp.AllDevices.Select(Device.Clone).ToList());
                }
            });

            using (new NasStandIn(Nas, "--ssdp"))
            {
                discovery.Start();
                Assert.True(discovery.IsScanning);
                WaitUntil(() => !discovery.IsScanning);
                List<Device> all = discovery.AllDevices;
                // Reports from several engines for one address must merge into one device.
                Assert.Equal(all.Count, all.Select(d => d.IP).Distinct().Count());
                Device nas = all.Single(d => d.IP == Nas);
                // The NAS is reached over HTTP and UPnP but not ARP; the neighbour answers ARP and
                // HTTP, yet its REST call fails.
                Assert.True(nas.FoundByHTTP && nas.FoundByUPnP && !nas.FoundByARP && !nas.RESTFailed);
                Assert.Equal("KC2A", nas.ModelNumber);
                Assert.Equal("WDMyCloudEX2", nas.ModelName);
                Assert.StartsWith("uuid:", nas.UDN);
                // FindDevice matches the whole serial number; a prefix finds nothing.
                Assert.Same(nas, discovery.FindDevice("WX0A63000D"));
                Assert.Null(discovery.FindDevice("WX0"));
                Device neighbour = all.Single(d => d.IP == "10.99.0.2");
                Assert.True(neighbour.FoundByARP && neighbour.FoundByHTTP && neighbour.RESTFailed);
                Assert.Matches("^([0-9a-fA-F]{2}:){5}[0-9a-fA-F]{2}$", neighbour.MacAddress);
                Assert.Equal(new global::Network.Dns().GetHostName(), all.Single(d => d.IP == "10.99.0.1").FriendlyName);
                discovery.Stop();
                Assert.False(discovery.IsScanning);

                upnp.Start();
                // The first continuous round still sees the NAS while its SSDP responder runs.
                Assert.True(NextRound(rounds).Single(d => d.IP == Nas).FoundByUPnP);
            }

            // Once the NAS server is gone, rounds go on until one no longer lists it; each wait
            // fails after 60 seconds, so a device that is never dropped fails the test.
            while (Ips(NextRound(rounds)).Contains(Nas))
            {
            }
            upnp.ContinuousScanning = false;
            upnp.Stop();
            Assert.False(upnp.IsScanning);
        }

        [Fact]
        public void Job22_SubscriptionsKeepTheirDevicesAndSelection()
        {
            DeviceDiscovery discovery = Create(false, false, true, false);
            MyCloudEX2 ex2 = new MyCloudEX2 { DeviceImagePath_Selected = "ex2.png" };
            int changed = 0;
            // With one model as filter, the matching device takes that model's selected image
            // path, becomes current and is marked selected.
            ResultsSubscription one = discovery.SubscribeToDiscoveryEvents(ex2, (s, e) => Interlocked.Increment(ref changed), ex2);
            ResultsSubscription list = discovery.SubscribeToDiscoveryEvents(new object(), null, new List<DiscoverableDevice> { new MyCloud(), ex2 });
            ResultsSubscription every = discovery.SubscribeToDiscoveryEvents(this, null);
            using (new NasStandIn(Nas))
            {
                discovery.Start();
                WaitUntil(() => !discovery.IsScanning);
            }

            Assert.True(changed > 0);
            Device nas = Assert.Single(one.Results.AvailableDevices);
            Assert.Equal(Nas, nas.IP);
            Assert.Equal("ex2.png", nas.DeviceImagePath_Selected);
            Assert.Same(nas, one.Results.CurrentDevice);
            Assert.True(nas.IsSelected);
            // Subscriptions share device instances: the list filter holds the very object the
            // single-model subscription holds.
            Assert.Same(nas, Assert.Single(list.Results.AvailableDevices));

            DiscoveryResults results = every.Results;
            Device host = results.CurrentDevice;
            // Without a filter, the first available device starts as current.
            Assert.Same(results.AvailableDevices[0], host);
            Assert.Contains(results.AvailableDevices, d => d.IP == "10.99.0.2" && d.RESTFailed);
            // One line per device: a space, the IP, two spaces, the model number, then a newline.
            Assert.Contains(" " + Nas + "  KC2A\n", results.AvailableDevicesAsString);
            results.SelectDevice(nas);
            Assert.Same(nas, results.CurrentDevice);
            // Selecting a device clears the flag on the one selected before.
            Assert.True(nas.IsSelected && !host.IsSelected);
            results.UserSelectedDevice = nas;
            // UserSelectedDevice keeps a copy, so later changes to nas do not reach it.
            Assert.NotSame(nas, results.UserSelectedDevice);
            Assert.Equal(Nas, results.UserSelectedDevice.IP);
            // ClearDevices also empties the current and the user-selected device.
            results.ClearDevices();
            Assert.Empty(results.AvailableDevices);
            Assert.Null(results.CurrentDevice);
            Assert.Null(results.UserSelectedDevice);
        }

        [Fact]
        public void MergeKeepsFirstValuesWithItsPreferences()
        {
            Fed discovery = new Fed();
            // Later reports for the same IP merge into this first instance.
            discovery.Add(new Device { IP = "10.99.0.50", FriendlyName = "hnap", Manufacturer = "first", ModelNumber = "1.2", SerialNumber = "a.b", FoundByHNAP = true, RESTFailed = true });
            discovery.Add(new Device { IP = "10.99.0.50", FriendlyName = "upnp", Manufacturer = "second", ModelNumber = "", SerialNumber = "", MacAddress = "mac", FoundByUPnP = true });
            Device merged = Assert.Single(discovery.AllDevices);
            // Expected merge: the UPnP name replaces the HNAP one, the manufacturer keeps its
            // first value, the model number takes the later empty value, the serial keeps "a.b",
            // and the MAC is filled in.
            Assert.Equal(("upnp", "first", "", "a.b", "mac"), (merged.FriendlyName, merged.Manufacturer, merged.ModelNumber, merged.SerialNumber, merged.MacAddress));
            // Found-by flags and RESTFailed accumulate across reports.
            Assert.True(merged.FoundByHNAP && merged.FoundByUPnP && !merged.FoundByHTTP && merged.RESTFailed);

            string mediaServer = "urn:schemas-upnp-org:device:MediaServer:1";
            discovery.Add(new Device { IP = "10.99.0.50", FriendlyName = "media", Type = mediaServer, ModelNumber = "KC2A", SerialNumber = "S1", FoundByUPnP = true });
            Assert.Same(merged, Assert.Single(discovery.AllDevices));
            // A MediaServer report leaves the name alone but sets type, model number and serial.
            Assert.Equal(("upnp", mediaServer, "KC2A", "S1"), (merged.FriendlyName, merged.Type, merged.ModelNumber, merged.SerialNumber));
            Assert.True(merged.RESTFailed);
        }

        [Fact]
        public void SubscriptionKeepsOneContractPerSubscriberAndFollowsRounds()
        {
            Fed discovery = new Fed();
            object subscriber = new object();
            int first = 0, second = 0, third = 0;
            ResultsSubscription filtered = discovery.SubscribeToDiscoveryEvents(subscriber, (s, e) => first++, new MyCloudEX2());
            // The same subscriber gets back its one subscription with the handler replaced, so
            // first never counts here.
            Assert.Same(filtered, discovery.SubscribeToDiscoveryEvents(subscriber, (s, e) => second++));
            ResultsSubscription every = discovery.SubscribeToDiscoveryEvents(this, (s, e) => third++);
            discovery.Add(new Device { IP = "10.99.0.50", ModelNumber = "kc2a" });
            discovery.Add(new Device { IP = "10.99.0.51", ModelNumber = "LT4A" });
            // second counts only the device passing the filter; third, unfiltered, counts both.
            Assert.Equal((0, 1, 2), (first, second, third));
            Assert.Equal(new[] { "10.99.0.50" }, Ips(filtered.Results.AvailableDevices));

            // Unsubscribe drops the handler but keeps the subscriber registered, so second stays
            // at 1.
            filtered.Unsubscribe(subscriber);
            Assert.True(filtered.HasSubscriber(subscriber));
            discovery.Add(new Device { IP = "10.99.0.52", ModelNumber = "KC2A" });
            Assert.Equal(1, second);
            // Subscribing again reuses the same subscription with a new handler.
            Assert.Same(filtered, discovery.SubscribeToDiscoveryEvents(subscriber, (s, e) => first++));

            // The first Finish keeps all three devices; the next drops those not reported again
            // since.
            discovery.Finish();
            Assert.Equal(3, discovery.AllDevices.Count);
            discovery.Add(new Device { IP = "10.99.0.50" });
            discovery.Finish();
            Assert.Equal(new[] { "10.99.0.50" }, Ips(discovery.AllDevices));
            Assert.Equal(new[] { "10.99.0.50" }, Ips(every.Results.AvailableDevices));
            Assert.Equal(new[] { "10.99.0.50" }, Ips(filtered.Results.AvailableDevices));
            Assert.Equal(4, first);

            every.Results.ClearDevices();
            // With nothing reported since the last Finish, this Finish leaves every list empty.
            discovery.Finish();
            Assert.Empty(discovery.AllDevices);
            Assert.Empty(filtered.Results.AvailableDevices);

            // A DiscoveryResults on its own replaces a device of the same IP with the new
            // instance, and current follows it.
            DiscoveryResults results = new DiscoveryResults();
            results.AddOrUpdateDevice(new Device { IP = "10.99.0.50", FriendlyName = "old" });
            Device renamed = new Device { IP = "10.99.0.50", FriendlyName = "new" };
            results.AddOrUpdateDevice(renamed);
            Assert.Same(renamed, Assert.Single(results.AvailableDevices));
            Assert.Same(renamed, results.CurrentDevice);
        }

        [Fact]
        public void SubscribingWhileAnEngineReportsDevices()
        {
            Fed discovery = new Fed();
            bool subscribing = true;
            Exception failure = null;
            Thread engine = new Thread(() =>
            {
                try
                {
                    while (Volatile.Read(ref subscribing))
                    {
                        discovery.Add(new Device { IP = "10.99.0.50" });
                    }
                }
                catch (Exception e)
                {
                    failure = e;
                }
            });
            engine.Start();
            // Subscribes over and over while another thread keeps adding; any exception there
            // fails the test, and the loop stops at the first one.
            for (int i = 0; i < 500 && failure == null; i++)
            {
                discovery.SubscribeToDiscoveryEvents(new object(), null);
            }
            Volatile.Write(ref subscribing, false);
            engine.Join();
            Assert.Null(failure);
        }

        /// <summary>
        /// Reads a request and answers it after the delay unless the client gives up first.
        /// </summary>
        private static bool AnswerAfter(Socket socket, int delay)
        {
            socket.Receive(new byte[4096]);
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                while (watch.ElapsedMilliseconds < delay)
                {
                    // Readable with nothing to read means the client closed the connection, i.e.
                    // gave up before the delay; each poll waits 50 ms.
                    if (socket.Poll(50000, SelectMode.SelectRead) && socket.Available == 0)
                    {
                        return false;
                    }
                }
                socket.Send(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        [Fact]
        public void PingRestScansTurnThroughTheirRestTimeouts()
        {
            TcpListener listener = new TcpListener(IPAddress.Parse(Nas), 80);
            listener.Start();
            List<bool> answered = new List<bool>();
            DeviceDiscovery discovery = Create(false, false, true, true);
            discovery.Start();
            try
            {
                while (answered.Count < 5)
                {
                    // Each REST call must arrive within 60 seconds; Poll takes microseconds.
                    Assert.True(listener.Server.Poll(60000000, SelectMode.SelectRead), "no REST call");
                    using (Socket socket = listener.AcceptSocket())
                    {
                        // Every answer takes 4 seconds, so whether the client waits that long
                        // shows its REST timeout in that round.
                        answered.Add(AnswerAfter(socket, 4000));
                    }
                }

                // Stop ends a continuous scan that is left continuous: no further round calls.
                discovery.Stop();
                // No connection may arrive within 8 seconds after Stop.
                Assert.False(listener.Server.Poll(8000000, SelectMode.SelectRead), "a round started after Stop");
                Assert.False(discovery.IsScanning);
            }
            finally
            {
                // Runs even after a failed assertion, so the scan does not keep calling into later
                // tests.
                discovery.ContinuousScanning = false;
                discovery.Stop();
                listener.Stop();
            }

            // Expected timeouts per round: under 4 seconds in the first, longer in the next three,
            // under again in the fifth.
            Assert.Equal(new[] { false, true, true, true, false }, answered);
        }
    }
}
