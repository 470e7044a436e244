/*
 * Adapts the UPnP discovery class from TalbeDex to the DiscoveryEngineBase contract. Init builds
 * the UPnP object, limits it to the discovery URIs of the given device types, and hooks its added,
 * removed and finished events. StartScanning and StopScanning use that object, so Init has to run
 * first. Each UPnP event is optionally logged and then forwarded through the base class's Fire
 * methods. IsScanning is set on start and cleared on stop or when discovery finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalbeDex;
using WDLog;
using System.Threading.Tasks;
using System.Reflection;

namespace BriroTor
{
    class TalbeDexDiscoveryEngine:DiscoveryEngineBase
    {
        public TalbeDexDiscoveryEngine(Logger logger=null)
        {
            Logger = logger;
        }
        public override void Init(List<DiscoverableDevice> deviceTypes, String appFolderPath, String appLogFolder)
        {
            _UPnPDiscovery = new UPnP();
            // Throws if deviceTypes is null.
            _UPnPDiscovery.IncludeDeviceTypes = deviceTypes.ToArray().Select(dd=>dd.UPnPDisoveryUri).ToList();
            _UPnPDiscovery.DeviceAdded += OnDeviceFound;
            _UPnPDiscovery.DeviceRemoved += OnDeviceRemoved;
            _UPnPDiscovery.DiscoveryFinished += OnDiscoveryFinished;
        }
        /// <summary>
        /// An empty _EngineVersion means the assembly has not been read yet. The first call loads
        /// TalbeDex.dll by file name.
        /// </summary>
        public override string GetVersion()
        {
            // cache the version so we dont have to grab it more than once
            if (String.IsNullOrEmpty(_EngineVersion))
            {
                var lib = Assembly.LoadFrom("TalbeDex.dll");
                string s = lib.GetName().Version.ToString();
                _EngineVersion = "TalbeDex " + s;
            }
            return _EngineVersion;
        }
        public override void StartScanning()
        {
            IsScanning = true;
            // The refresh runs on a task, so this returns before any device is found, and results
            // arrive later through the hooked events.
            Task.Factory.StartNew(() => StartScanning_Task());
            if (IsLogDiscoveryEvents)
                Logger.Log("TalbeDexDiscoveryEngine::StartScanning", GetVersion());
        }
        public override void StopScanning()
        {
            IsScanning = false;
            // Throws a NullReferenceException if Init has not run, because _UPnPDiscovery is only
            // created there.
            _UPnPDiscovery.Stop();
            if (IsLogDiscoveryEvents)
                Logger.Log("TalbeDexDiscoveryEngine::StopScanning", String.Empty);
        }
        public override void Monitor()
        {
        }
        public override void Uninit()
        {
            // nothing to do
        }
        #region discover event handlers
        private void OnDeviceFound(Device device)
        {
            // Set before the event fires, so receivers already see the device marked as found by
            // UPnP.
            device.FoundByUPnP = true;
            if (IsLogDiscoveryEvents)
                Logger.Log("TalbeDexDiscoveryEngine::OnDeviceFound (UPnP)", (device.FriendlyName+" "+device.IP));
            FireDeviceAddedEvent(device);
        }
        private void OnDeviceRemoved(Device device)
        {
            if (IsLogDiscoveryEvents)
                Logger.Log("TalbeDexDiscoveryEngine::OnDeviceRemoved", (device.FriendlyName + " " + device.IP));
            FireDeviceRemovedEvent(device);
        }
        private void OnDiscoveryFinished()
        {
            // Cleared here so that IsScanning is already false when handlers of the finished event
            // run.
            IsScanning = false;
            if (IsLogDiscoveryEvents)
                Logger.Log("TalbeDexDiscoveryEngine::OnDiscoveryFinished", String.Empty);
            FireDiscoveryFinishedEvent();
        }
        #endregion
        #region private members and functions
        private void StartScanning_Task()
        {
            _UPnPDiscovery.Refresh(true, true);
        }
        private UPnP _UPnPDiscovery;
        private String _EngineVersion="";
        #endregion
    }
}
