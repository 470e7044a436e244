/*
 * Runs device discovery through native functions exported by ApiWrapper.dll and turns each native
 * report into a TalbeDex.Device raised through the base class events. Init passes the model
 * numbers and discovery URNs of the given device types to the native side and stores the managed
 * callbacks in fields. StartScanning then hands those callbacks to the native Start as function
 * pointers. The native side reports each device through OnDeviceFound and the end of a scan
 * through OnDiscoveryFinished, and both raise their events on the static _Instance. Init has to
 * come before StartScanning.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Linq;
using System.Collections.Generic;
using WDLog;

namespace BriroTor
{
    class EnhancedDiscoveryEngine : DiscoveryEngineBase
    {
        [DllImport("ApiWrapper.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern void Initialize(string[] deviceModels, 
                                              string[] urns,
                                              int deviceCount, string configFile, string logFile);

        [DllImport("ApiWrapper.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern void GetEngineVersion(out string version);

        [DllImport("ApiWrapper.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern void Uninitialize();

        private delegate void OnDeviceAddedDelegate(
            [MarshalAs(UnmanagedType.BStr)] string ipAddress, 
            [MarshalAs(UnmanagedType.BStr)] string friendlyName, 
            [MarshalAs(UnmanagedType.BStr)] string modelName, 
            [MarshalAs(UnmanagedType.BStr)] string serialNumber, 
            [MarshalAs(UnmanagedType.BStr)] string protocol, 
            [MarshalAs(UnmanagedType.Bool)] bool REST_Failed, 
            [MarshalAs(UnmanagedType.BStr)] string modelDescription, 
            [MarshalAs(UnmanagedType.BStr)] string manufacturer, 
            [MarshalAs(UnmanagedType.BStr)] string modelNumber, 
            [MarshalAs(UnmanagedType.BStr)] string presentationURL, 
            [MarshalAs(UnmanagedType.BStr)] string UDN, 
            [MarshalAs(UnmanagedType.BStr)] string type,
            [MarshalAs(UnmanagedType.BStr)] string documentURL,
            [MarshalAs(UnmanagedType.BStr)] string MACAddress);

        [DllImport("ApiWrapper.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern unsafe void Start(void* OnDeviceAdded_Callback, void* ScanDone_Callback);

        [DllImport("ApiWrapper.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern void Stop();

        private delegate void OnScanDoneDelegate();

        /// <summary>
        /// The first Init registers this, and nothing in this class resets it, so a second Init on
        /// any instance throws, even after Uninit.
        /// </summary>
        private static EnhancedDiscoveryEngine _Instance = null;
        private string _EngineVersion = "";
        /// <summary>
        /// Held in fields for as long as the engine lives, because the garbage collector does not
        /// see the function pointers handed to native code. A delegate reachable only from there
        /// could be collected while native code still calls it.
        /// </summary>
        private OnDeviceAddedDelegate _DeviceAddedCallbackDelegate = null;
        private OnScanDoneDelegate _ScanDoneCallbackDelegate = null;

        public EnhancedDiscoveryEngine(Logger logger = null)
        {
            Logger = logger;
        }


        public override void Init(List<DiscoverableDevice> deviceTypes, string appFolderPath, string appLogFolder)
        {
            if (_Instance != null)
            {
                throw new NotSupportedException();
            }
            _Instance = this;

            _DeviceAddedCallbackDelegate = OnDeviceFound;
            _ScanDoneCallbackDelegate = OnDiscoveryFinished;

            // Both arrays are built from deviceTypes in the same order, so the model number and
            // URN at index i describe the same device type; their shared length goes in as
            // deviceCount.
            var modelNumbers = deviceTypes.ToArray().Select(dd => dd.ModelNumber).ToList();
            var discoveryUris = deviceTypes.ToArray().Select(dd => dd.UPnPDisoveryUri).ToList();

            Initialize(modelNumbers.ToArray(), discoveryUris.ToArray(), modelNumbers.Count(), appFolderPath, appLogFolder);
        }

        public override string GetVersion()
        {
            // Cached after the first native call. The prefix keeps the cache non-empty even if the
            // native version is empty, so a returned "1.0" gives "EDE 1.0" and GetEngineVersion is
            // not called again.
            if (string.IsNullOrEmpty(_EngineVersion))
            {
                string version = "";
                GetEngineVersion(out version);
                _EngineVersion = "EDE " + version;
            }
            return _EngineVersion;
        }

        public override unsafe void StartScanning()
        {
            // Set before Start, so a scan that finishes quickly and clears the flag in
            // OnDiscoveryFinished is not overwritten afterwards.
            IsScanning = true;

            // Needs the delegates assigned in Init; before Init they are null and
            // GetFunctionPointerForDelegate throws.
            IntPtr DeviceAdded_FunctionPointer = Marshal.GetFunctionPointerForDelegate(_DeviceAddedCallbackDelegate);
            IntPtr ScanDone_FunctionPointer = Marshal.GetFunctionPointerForDelegate(_ScanDoneCallbackDelegate);

            void* DeviceAdded_FunctionPointer_Ptr = DeviceAdded_FunctionPointer.ToPointer();
            void* ScanDone_FunctionPointer_Ptr = ScanDone_FunctionPointer.ToPointer();

            Start(DeviceAdded_FunctionPointer_Ptr, ScanDone_FunctionPointer_Ptr);

            if (IsLogDiscoveryEvents)
            {
                Logger.Log("EnhancedDiscoveryEngine::StartScanning", GetVersion());
            }
        }

        public override void StopScanning()
        {
            Stop();
            // The flag is cleared here without a finished event; only OnDiscoveryFinished raises
            // that event.
            IsScanning = false;

            if (IsLogDiscoveryEvents)
            {
                Logger.Log("EnhancedDiscoveryEngine::StopScanning", String.Empty);
            }
        }

        public override void Monitor()
        {
        }

        public override void Uninit()
        {
            // Does not stop a running scan or clear _Instance.
            Uninitialize();
        }

        /// <summary>
        /// Maps a native report onto a TalbeDex.Device and raises the added event on the registered
        /// instance.
        /// </summary>
        private void OnDeviceFound(
           [MarshalAs(UnmanagedType.BStr)] string ipAddress, 
           [MarshalAs(UnmanagedType.BStr)] string friendlyName,
           [MarshalAs(UnmanagedType.BStr)] string modelName,
           [MarshalAs(UnmanagedType.BStr)] string serialNumber,
           [MarshalAs(UnmanagedType.BStr)] string protocol,
           [MarshalAs(UnmanagedType.Bool)] bool REST_Failed,
           [MarshalAs(UnmanagedType.BStr)] string modelDescription,
           [MarshalAs(UnmanagedType.BStr)] string manufacturer,
           [MarshalAs(UnmanagedType.BStr)] string modelNumber,
           [MarshalAs(UnmanagedType.BStr)] string presentationURL,
           [MarshalAs(UnmanagedType.BStr)] string UDN,
           [MarshalAs(UnmanagedType.BStr)] string type,
           [MarshalAs(UnmanagedType.BStr)] string documentURL,
           [MarshalAs(UnmanagedType.BStr)] string MACAddress)
        {
            var device = new TalbeDex.Device();
            device.IP = ipAddress;
            device.UDN = UDN;
            // Built from the reported address alone, separate from the PresentationURL that the
            // native side reports.
            device.PresentationURLUsingIPAddress = "http://" + ipAddress;
            device.FriendlyName = friendlyName;
            device.ModelName = modelName;
            device.SerialNumber = serialNumber;
            device.RESTFailed = REST_Failed;
            device.ModelDescription = modelDescription;
            device.Manufacturer = manufacturer;
            device.ModelNumber = modelNumber;
            device.PresentationURL = presentationURL;
            device.Type = type;
            device.DocumentURL = documentURL;
            device.MacAddress = MACAddress;

            // Protocol names are matched ignoring case, so "rest" and "REST" both set FoundByHTTP;
            // an unknown protocol sets none of the four flags.
            if (String.Compare("UPnP", protocol, true) == 0)
            {
                device.FoundByUPnP = true;
            }
            else if (String.Compare("REST", protocol, true) == 0)
            {
                device.FoundByHTTP = true;
            }
            else if (String.Compare("HNAP", protocol, true) == 0)
            {
                device.FoundByHNAP = true;
            }
            else if (String.Compare("ARP", protocol, true) == 0)
            {
                device.FoundByARP = true;
            }

            if (IsLogDiscoveryEvents)
            {
                Logger.Log("EnhancedDiscoveryEngine::OnDeviceFound", device.FriendlyName + " " + device.IP + " (" + protocol + ")");
            }

            // _Instance is this same object, because only the Init that registered it assigns the
            // delegates that lead here.
            _Instance.FireDeviceAddedEvent(device);
        }

        private void OnDeviceRemoved(
           [MarshalAs(UnmanagedType.BStr)] string ipAddress, 
           [MarshalAs(UnmanagedType.BStr)] string friendlyName,
           [MarshalAs(UnmanagedType.BStr)] string serialNumber,
           [MarshalAs(UnmanagedType.BStr)] string protocol,
           [MarshalAs(UnmanagedType.Bool)] bool REST_Failed)
        {
            // Only logs; nothing is removed from any list here.
            if (IsLogDiscoveryEvents)
            {
                Logger.Log("EnhancedDiscoveryEngine::OnDeviceRemoved", friendlyName + " " + ipAddress);
            }
        }

        private void OnDiscoveryFinished()
        {
            // The flag is cleared before the event, so handlers already see IsScanning as false.
            _Instance.IsScanning = false;

            if (IsLogDiscoveryEvents)
            {
                Logger.Log("EnhancedDiscoveryEngine::OnDiscoveryFinished", String.Empty);
            }

            _Instance.FireDiscoveryFinishedEvent();
        }
    }
}
