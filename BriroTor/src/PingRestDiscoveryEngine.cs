/*
 * Runs discovery through a PingRestDeviceDiscovery object. Init builds that object from the device
 * types' model numbers and subscribes to its DeviceAdded event, and each StartScanning runs its
 * Refresh on a pool task with the next timeout from a rotating list. Each reported device is
 * mapped to a TalbeDex.Device and raised through the base added event. If Refresh returns while
 * the engine is still scanning, the finished event follows. Init has to run before StartScanning
 * or StopScanning, because both use the discovery object it creates.
 */
using System;
using System.Security.AccessControl;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using PingRest;
using WDLog;

namespace BriroTor
{
    class PingRestDiscoveryEngine : DiscoveryEngineBase
    {
        private string _EngineVersion = "";
        private PingRestDeviceDiscovery _PingRestDeviceDiscovery = null;
        /// <summary>
        /// Cycled by StartScanning: successive scans use 3000, 5000, 7000 and 10000, then 3000
        /// again.
        /// </summary>
        private List<int> _RestTimeoutList = new List<int> {3000, 5000, 7000, 10000};
        private int _RestTimeoutListIndex = 0;

        public PingRestDiscoveryEngine(Logger logger = null)
        {
            Logger = logger;
        }

        public override void Init(List<DiscoverableDevice> deviceTypes, string appFolderPath, string appLogFolder)
        {
            // Only model numbers are passed; this engine does not use discovery URNs.
            var modelNumbers = deviceTypes.ToArray().Select(dd => dd.ModelNumber).ToList();
            _PingRestDeviceDiscovery = new PingRestDeviceDiscovery(modelNumbers, Logger);
            _PingRestDeviceDiscovery.DeviceAdded += OnDeviceFound;
        }

        public override string GetVersion()
        {
            if (string.IsNullOrEmpty(_EngineVersion))
            {
                // Loaded from a relative path, which LoadFrom resolves against the current
                // directory; the result is cached in _EngineVersion.
                var assembly = System.Reflection.Assembly.LoadFrom("PingRest.dll");
                string version = assembly.GetName().Version.ToString();

                _EngineVersion = "PingRest " + version;
            }
            return _EngineVersion;
        }

        public override void StartScanning()
        {
            IsScanning = true;

            // Read into a local before the index advances, so the task gets this round's timeout
            // and not the next one.
            var restTimeOut = _RestTimeoutList[_RestTimeoutListIndex];
            Task.Factory.StartNew(() => StartScanning_Task(restTimeOut));

            // Advances after each start and wraps from the last index (3) back to 0.
            if (_RestTimeoutListIndex < _RestTimeoutList.Count() - 1)
            {
                _RestTimeoutListIndex = _RestTimeoutListIndex + 1;
            }
            else
            {
                _RestTimeoutListIndex = 0;
            }

            if (IsLogDiscoveryEvents)
            {
                Logger.Log("PingRestDiscoveryEngine::StartScanning", GetVersion());
            }
        }

        public override void StopScanning()
        {
            // The running task raises no finished event for a stopped round.
            IsScanning = false;
            _PingRestDeviceDiscovery.Stop();

            if (IsLogDiscoveryEvents)
            {
                Logger.Log("PingRestDiscoveryEngine::StopScanning", String.Empty);
            }
        }

        public override void Monitor()
        {
        }

        public override void Uninit()
        {
        }

        private void OnDeviceFound(PingRest.Device device)
        {
            var uPnPDevice = new TalbeDex.Device();
            uPnPDevice.IP = device.IPAddress;
            // No UDN comes from this discovery, so it is set empty; PresentationURL and
            // DocumentURL both reuse the address-based URL.
            uPnPDevice.UDN = "";
            uPnPDevice.PresentationURLUsingIPAddress = "http://" + device.IPAddress;
            // The friendly name comes from the host name, and ModelName is left unset.
            uPnPDevice.FriendlyName = device.HostName;
            uPnPDevice.SerialNumber = device.SerialNumber;
            uPnPDevice.RESTFailed = device.RESTFailed;
            uPnPDevice.ModelDescription = device.ModelDescription;
            uPnPDevice.Manufacturer = device.Manufacturer;
            uPnPDevice.ModelNumber = device.ModelNumber;
            uPnPDevice.PresentationURL = uPnPDevice.PresentationURLUsingIPAddress;
            uPnPDevice.Type = device.Type;
            uPnPDevice.DocumentURL = uPnPDevice.PresentationURLUsingIPAddress;
            uPnPDevice.MacAddress = device.MacAddress;
            uPnPDevice.FoundByHTTP = true;

            if (IsLogDiscoveryEvents)
            {
                Logger.Log("PingRestDiscoveryEngine::OnDeviceFound", uPnPDevice.FriendlyName + " " + uPnPDevice.IP);
            }

            FireDeviceAddedEvent(uPnPDevice);
        }

        private void OnDiscoveryFinished()
        {
            IsScanning = false;
            
            if (IsLogDiscoveryEvents)
            {
                Logger.Log("PingRestDiscoveryEngine::OnDiscoveryFinished", String.Empty);
            }

            FireDiscoveryFinishedEvent();
        }

        private void StartScanning_Task(int restTimeOut)
        {
            // Blocks the pool task, not the caller of StartScanning, until Refresh returns.
            _PingRestDeviceDiscovery.Refresh(restTimeOut, 10);
            // Raised only after Refresh returns, on the task's thread, and not for a stopped round.
            if (IsScanning)
            {
                OnDiscoveryFinished();
            }
        }
    }
}
