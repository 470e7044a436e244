/*
 * Runs the enabled discovery engines and keeps one merged list of devices for subscribers. Each
 * engine's DeviceAdded and DeviceRemoved events feed two lists. One is a cumulative available list
 * that subscribers see. The other collects what the current round reported. When the last scanning
 * engine raises DiscoveryFinished, the lists are compared by IP, devices missing from the round
 * are dropped, and subscribers are told of removals and completion. With ContinuousScanning set,
 * the engines are then started again. Subscriptions live in a locked list that is copied before
 * each round of notifications.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalbeDex;
using WDLog;

namespace BriroTor
{
    /// <summary>
    /// Aggregates what the configured engines report. Devices are matched by IP address
    /// (Device.IpAddressEqualityComparer), so one device reported by several engines becomes a single
    /// merged entry.
    /// </summary>
    public class DeviceDiscovery
    {
        /// <summary>
        /// Engines in the order the constructor adds them; Start, Stop, IsScanning and the version
        /// string all walk this order.
        /// </summary>
        private List<DiscoveryEngineBase> _DiscoveryEngines = new List<DiscoveryEngineBase>();
        /// <summary>
        /// Cumulative, merged device list shown to subscribers and searched by FindDevice; guarded
        /// by locking the list object itself.
        /// </summary>
        private List<Device> _AvailableDevices = new List<Device>();
        /// <summary>
        /// Devices reported during the current round only; compared with the available list and
        /// cleared when the round finishes.
        /// </summary>
        private List<Device> _NewlyDiscoveredDevices = new List<Device>();
        /// <summary>
        /// One ResultsSubscription per subscriber object; notification loops read it through
        /// Clients so they work on a copy.
        /// </summary>
        private List<ResultsSubscription> _Clients = new List<ResultsSubscription>();

        public enum Protocols { none, UPnP, HTTP, HNAP, ARP }

        /// <summary>
        /// Each true flag adds one engine, in the order enhanced, TalbeDex, ping/REST. With all
        /// three false no engine exists, Start does nothing and IsScanning stays false. The logger
        /// is handed to every engine as given, including null.
        /// </summary>
        public DeviceDiscovery(bool enhancedDiscovery, bool talbeDexDiscovery, bool pingRestDiscovery, string appFolderPath, string appLogFolder, bool logDiscoveryEvents, Logger logger = null, bool continuousScanning = true)
        {
            Logger = logger;
            ContinuousScanning = continuousScanning;

            if (enhancedDiscovery)
                SetupDiscoveryEngine(new EnhancedDiscoveryEngine(Logger), appFolderPath, appLogFolder, logDiscoveryEvents);
            
            if (talbeDexDiscovery)
                SetupDiscoveryEngine(new TalbeDexDiscoveryEngine(Logger), appFolderPath, appLogFolder, logDiscoveryEvents);

            if(pingRestDiscovery)
                SetupDiscoveryEngine(new PingRestDiscoveryEngine( Logger), appFolderPath, appLogFolder, logDiscoveryEvents);
        }

        public bool ContinuousScanning { get; set; }

        public string DiscoveryEngineVersion
        {
            get
            {
                // Joins each engine's GetVersion result with ", ". For example, two engines
                // reporting "A" and "B" give "A, B"; with no engines the result is an empty
                // string.
                string version = "";
                for (int i = 0; i < _DiscoveryEngines.Count; i++)
                {
                    if( i > 0)
                        version += ", ";
                    version += _DiscoveryEngines[i].GetVersion();
                }
 
                return version;
            }
        }

        public ResultsSubscription SubscribeToDiscoveryEvents(object subscriber, ResultsSubscription.OnNewResults subscriberHandler)
        {
            // Passes a null filter to Subscribe, whereas the single-type overload below always
            // passes a list.
            return Subscribe(subscriber, subscriberHandler, null);
        }

        public ResultsSubscription SubscribeToDiscoveryEvents(object subscriber, ResultsSubscription.OnNewResults subscriberHandler, DiscoverableDevice deviceType)
        {
            // A null deviceType yields an empty list rather than null, so this overload never
            // passes a null filter.
            List<DiscoverableDevice> list = new List<DiscoverableDevice>();
            if( deviceType != null )
                list.Add( deviceType );
            return Subscribe(subscriber, subscriberHandler, list);
        }

        public ResultsSubscription SubscribeToDiscoveryEvents(object subscriber, ResultsSubscription.OnNewResults handler, List<DiscoverableDevice> deviceTypes)
        {
            return Subscribe(subscriber, handler, deviceTypes);
        }

        private void UnsubscribeToDiscoveryEvents(object subscriber)
        {
            Unsubscribe(subscriber);
        }

        /// <summary>
        /// Starts each engine in list order; OnDiscoveryFinished also calls this to begin the next
        /// round when ContinuousScanning is set.
        /// </summary>
        public virtual void Start()
        {
            foreach (DiscoveryEngineBase discovery in _DiscoveryEngines)
            {
                discovery.StartScanning();
            }
        }
        
        public bool IsScanning
        {
            get
            {
                // Works on an array copy of the engine list and is true as soon as any one engine
                // reports scanning. OnDiscoveryFinished relies on this to act only once the last
                // engine has finished.
                IEnumerable<DiscoveryEngineBase> scanning = _DiscoveryEngines.ToArray().Where(de => de.IsScanning);
                return (scanning.Count() > 0);
            }
        }

        public void Stop()
        {
            foreach (DiscoveryEngineBase discovery in _DiscoveryEngines)
            {
                discovery.StopScanning();
            }
        }

        /// <summary>
        /// Returns the first available device whose serial number matches exactly, or null; the
        /// lookup runs under the available-list lock. Merging can replace a stored serial number,
        /// so a search by an earlier serial may stop matching.
        /// </summary>
        public Device FindDevice(string serialNumber)
        {
            Device device = null;
            lock (_AvailableDevices)
            {
                device = _AvailableDevices.FirstOrDefault(d => d.SerialNumber == serialNumber);
            }

            return device;
        }

        public List<Device> AllDevices
        {
            get { return _AvailableDevices; }
        }

        /// <summary>
        /// Handler for each engine's DeviceAdded event. The device is recorded in the round list
        /// and the available list separately, each under its own lock. Subscribers receive the
        /// instance stored in the available list, which is the earlier merged object rather than
        /// newDevice when the IP was already known.
        /// </summary>
        protected void OnDeviceAdded(Device newDevice)
        {
            if (newDevice == null) return;

            lock (_NewlyDiscoveredDevices)
            {
                AddOrUpdateDevice(_NewlyDiscoveredDevices, newDevice);
            }

            Device device = null;

            lock (_AvailableDevices)
            {
                device = AddOrUpdateDevice(_AvailableDevices, newDevice);
            }

            foreach (ResultsSubscription client in Clients)
            {
                client.AddOrUpdateDevice(device);
            }
        }

        /// <summary>
        /// Handler for DeviceRemoved; it drops the IP match from both lists through RemoveDevice,
        /// which takes each list's lock. Subscribers receive the stored instance that was removed,
        /// or null when no available device had that IP.
        /// </summary>
        protected void OnDeviceRemoved(Device device)
        {
            if (device == null)
                return;

            RemoveDevice(_NewlyDiscoveredDevices, device);
            Device foundDevice = RemoveDevice(_AvailableDevices, device);

            foreach (ResultsSubscription client in Clients)
            {
                client.OnDeviceRemoved(foundDevice);
            }
        }

        protected void OnDiscoveryFinished()
        {
            // Every engine raises DiscoveryFinished. While any engine is still scanning the call
            // returns and the round list keeps accumulating, so reconciliation runs once per
            // round, for the last engine to finish.
            if (IsScanning)
                return;

            // Devices that were not seen again in this scan are dropped from the available list,
            // so the list always reflects the devices currently on the network.

            bool changed = false;
            List<Device> devicesAdded = new List<Device>();
            List<Device> devicesRemoved = new List<Device>();
            lock (_AvailableDevices)
            {
                lock (_NewlyDiscoveredDevices)
                {
                    // Both locks are held, available list first, so comparison and pruning see a
                    // consistent pair. Example: available {A, B, C} after C was added this round,
                    // and round list {B, C}. devicesRemoved becomes {A}, and A is the only device
                    // pruned.
                    changed = IsCollectionChanged(_AvailableDevices, _NewlyDiscoveredDevices, ref devicesAdded, ref devicesRemoved);

                    if (changed)
                    {
                        // Collected first and removed after the loop, because removing from a List
                        // while a foreach enumerates it throws InvalidOperationException.
                        List<Device> deviceListRemoved = new List<Device>();
                        foreach (Device device in _AvailableDevices)
                        {
                            if (!_NewlyDiscoveredDevices.Any(d => d.IP == device.IP))
                                deviceListRemoved.Add(device);
                        }

                        foreach (Device device in deviceListRemoved)
                        {
                            _AvailableDevices.Remove(device);
                        }
                    }


                    // Cleared whether or not anything changed, so the next round starts with an
                    // empty round list.
                    _NewlyDiscoveredDevices.Clear();
                }
            }

            // Notifications go out after both locks are released. The removed list is sent even
            // when empty, and removal notices precede the finished notice.
            foreach (ResultsSubscription client in Clients)
            {
                client.OnDevicesRemoved(devicesRemoved);
            }

            foreach (ResultsSubscription client in Clients)
            {
                client.OnDiscoveryFinished();
            }

            // Restarting from inside the finish handler begins the next round; with
            // ContinuousScanning false the engines stay stopped until Start is called again.
            if (ContinuousScanning)
            {
                Start();
            }
        }

        /// <summary>
        /// Reuses a subscription that already holds this subscriber, re-subscribing it with the new
        /// handler; deviceTypes are only used when a new ResultsSubscription is created. Search and
        /// add happen under one lock, so concurrent calls for the same subscriber cannot both
        /// create an entry.
        /// </summary>
        private ResultsSubscription Subscribe(object subscriber, ResultsSubscription.OnNewResults subscriberHandler, List<DiscoverableDevice> deviceTypes = null)
        {
            lock (_Clients)
            {
                ResultsSubscription contract = FindSubscriptionContract(subscriber);

                if (contract == null)
                {
                    contract = new ResultsSubscription(subscriber, subscriberHandler, deviceTypes);
                    _Clients.Add(contract);
                }
                else
                {
                    contract.Subscribe(subscriber, subscriberHandler);
                }

                return contract;
            }
        }

        /// <summary>
        /// Removes the whole subscription that holds the subscriber, after telling it to drop that
        /// subscriber.
        /// </summary>
        private void Unsubscribe(object subscriber)
        {
            lock (_Clients)
            {
                ResultsSubscription contract = _Clients.FirstOrDefault(x => x.HasSubscriber(subscriber));

                if (contract != null)
                {
                    contract.Unsubscribe(subscriber);
                    _Clients.Remove(contract);
                }
            }
        }

        /// <summary>
        /// Callers must hold the _Clients lock, as Subscribe does.
        /// </summary>
        private ResultsSubscription FindSubscriptionContract(object subscriber)
        {
            return _Clients.FirstOrDefault(x => x.HasSubscriber(subscriber));
        }

        /// <summary>
        /// A copy of the subscriptions taken under their lock, so engine threads can notify them
        /// while callers subscribe or unsubscribe.
        /// </summary>
        private ResultsSubscription[] Clients
        {
            get
            {
                lock (_Clients)
                {
                    return _Clients.ToArray();
                }
            }
        }

        private Logger Logger { get; set; }

        /// <summary>
        /// Handlers are attached before Init, so any event raised during Init already reaches this
        /// class. The engine is initialised with an empty device-type list and joins the engine
        /// list only after Init returns.
        /// </summary>
        private void SetupDiscoveryEngine(DiscoveryEngineBase engine, string appFolderPath, string appLogFolder, bool logDiscoveryEvents)
        {
            engine.IsLogDiscoveryEvents = logDiscoveryEvents;
            engine.DeviceAdded += OnDeviceAdded;
            engine.DeviceRemoved += OnDeviceRemoved;
            engine.DiscoveryFinished += OnDiscoveryFinished;
            engine.Init(new List<DiscoverableDevice>(), appFolderPath, appLogFolder);
            _DiscoveryEngines.Add(engine);
        }

        /// <summary>
        /// Fills in the stored device from a later report of the same IP. Most fields keep the
        /// first non-empty value seen. The exceptions are FriendlyName, ModelNumber and
        /// SerialNumber below. The found-by and RESTFailed flags are ORed, so they stay true once
        /// any report set them.
        /// </summary>
        private void MergeDeviceProperties(Device existingDevice, Device newDevice)
        {
            if (existingDevice.Services == null)
                existingDevice.Services = newDevice.Services;

            if (string.IsNullOrEmpty(existingDevice.DocumentURL))
                existingDevice.DocumentURL = newDevice.DocumentURL;

            if (existingDevice.Tag == null)
                existingDevice.Tag = newDevice.Tag;

            if (string.IsNullOrEmpty(existingDevice.Type))
                existingDevice.Type = newDevice.Type;

            if (string.IsNullOrEmpty(existingDevice.Upc))
                existingDevice.Upc = newDevice.Upc;

            // A UPnP report with a name replaces the stored name unless the stored name is
            // non-empty and the new report is a media server. Any other report only fills an empty
            // name.
            if (newDevice.FoundByUPnP && !string.IsNullOrEmpty(newDevice.FriendlyName))
            {  // prefer upnp version over hnap when it's available.
                if ( string.IsNullOrEmpty(existingDevice.FriendlyName) || !newDevice.IsMediaServer ) 
                    existingDevice.FriendlyName = newDevice.FriendlyName;
            }
            else if (string.IsNullOrEmpty(existingDevice.FriendlyName) )
                existingDevice.FriendlyName = newDevice.FriendlyName;
            
            if (string.IsNullOrEmpty(existingDevice.Manufacturer))
                existingDevice.Manufacturer = newDevice.Manufacturer;

            if (string.IsNullOrEmpty(existingDevice.ManufacturerURL))
                existingDevice.ManufacturerURL = newDevice.ManufacturerURL;

            if (string.IsNullOrEmpty(existingDevice.ModelDescription))
                existingDevice.ModelDescription = newDevice.ModelDescription;

            if (string.IsNullOrEmpty(existingDevice.ModelName))
                existingDevice.ModelName = newDevice.ModelName;

            // A stored model number containing '.' or '-' is replaced by the new value, whatever
            // it holds. For example, "1.2" is overwritten by "WDMyCloud", while "WDMyCloud" is
            // kept.
            if (string.IsNullOrEmpty(existingDevice.ModelNumber) || existingDevice.ModelNumber.Contains('.') || existingDevice.ModelNumber.Contains('-'))
                existingDevice.ModelNumber = newDevice.ModelNumber;

            if (string.IsNullOrEmpty(existingDevice.ModelURL))
                existingDevice.ModelURL = newDevice.ModelURL;

            // A stored serial containing '.' is replaced only by a non-empty new serial; an empty
            // stored serial takes the new value as is.
            if ( (string.IsNullOrEmpty(existingDevice.SerialNumber) || (existingDevice.SerialNumber.Contains('.') && !string.IsNullOrEmpty(newDevice.SerialNumber))) )
                existingDevice.SerialNumber = newDevice.SerialNumber;

            if (string.IsNullOrEmpty(existingDevice.UDN))
                existingDevice.UDN = newDevice.UDN;

            if (string.IsNullOrEmpty(existingDevice.MacAddress))
                existingDevice.MacAddress = newDevice.MacAddress;

            if ( string.IsNullOrEmpty(existingDevice.PresentationURLUsingIPAddress) )
                existingDevice.PresentationURLUsingIPAddress = newDevice.PresentationURLUsingIPAddress;

            if ( string.IsNullOrEmpty(existingDevice.PresentationURL) )
                existingDevice.PresentationURL = newDevice.PresentationURL;

            if(string.IsNullOrEmpty(existingDevice.ShareURI) )
                existingDevice.ShareURI = newDevice.ShareURI;

            existingDevice.FoundByUPnP = existingDevice.FoundByUPnP || newDevice.FoundByUPnP;
            existingDevice.FoundByHTTP = existingDevice.FoundByHTTP || newDevice.FoundByHTTP;
            existingDevice.FoundByHNAP = existingDevice.FoundByHNAP || newDevice.FoundByHNAP;
            existingDevice.FoundByARP = existingDevice.FoundByARP || newDevice.FoundByARP;

            existingDevice.RESTFailed = existingDevice.RESTFailed || newDevice.RESTFailed;
        }

        /// <summary>
        /// Matches by IP through Device.IpAddressEqualityComparer. added receives devices of
        /// newList absent from currentList, and removed receives those of currentList absent from
        /// newList. The result is true when either is non-empty. Both lists are appended to, not
        /// cleared first.
        /// </summary>
        private bool IsCollectionChanged(List<Device> currentList, List<Device> newList, ref List<Device> added, ref List<Device> removed)
        {
            foreach (Device dev in newList)
            {
                if (!currentList.Contains(dev, Device.IpAddressEqualityComparer))
                {
                    added.Add(dev);
                }
            }

            foreach (Device dev in currentList)
            {
                if (!newList.Contains(dev, Device.IpAddressEqualityComparer))
                {
                    removed.Add(dev);
                }
            }

            return (added.Count > 0 || removed.Count > 0);
        }

        /// <summary>
        /// Builds the name followed by one "name[i] =&gt; IP" entry per device, with no separator
        /// between entries.
        /// </summary>
        private string DumpDeviceList(List<Device> deviceList, string name)
        {
            string s = "";
            s += name;
            for (int i = 0; i < deviceList.Count; i++)
            {
                Device d = deviceList[i];
                s += string.Format("{0}[{1}] => {2}", name, i.ToString(), d.IP);
            }
            return s;
        }

        /// <summary>
        /// Returns the stored instance: newDevice itself when its IP is new, otherwise the earlier
        /// device after merging newDevice into it. Takes no lock; OnDeviceAdded holds the list's
        /// lock around each call.
        /// </summary>
        private Device AddOrUpdateDevice(List<Device> deviceList, Device newDevice)
        {
            Device foundDevice = FindDevice(deviceList, newDevice);

            if (foundDevice == null)
            {
                deviceList.Add(newDevice);
                return newDevice;
            }

            MergeDeviceProperties(foundDevice, newDevice);

            return foundDevice;
        }
   
        /// <summary>
        /// Locks the list passed in, then removes the stored device with the same IP. Returns that
        /// stored instance, or null when none matches.
        /// </summary>
        private Device RemoveDevice(List<Device> deviceList, Device device)
        {
            Device removedDevice = null;

            lock (deviceList)
            {
                removedDevice = FindDevice(deviceList, device);

                if (removedDevice != null)
                {
                    deviceList.Remove(removedDevice);
                }
            }

            return removedDevice;
        }

        /// <summary>
        /// Returns the first device equal under Device.IpAddressEqualityComparer, or null.
        /// </summary>
        private Device FindDevice(List<Device> deviceList, Device searchDevice)
        {
            return deviceList.Find(d => Device.IpAddressEqualityComparer.Equals(d, searchDevice));
        }
    }
}
