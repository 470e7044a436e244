/*
 * Base that each discovery engine derives from. It reports found devices, lost devices and the end
 * of a scan through three events. It also exposes the scanning and logging flags and supplies a
 * logger created on demand.
 */
using System.Collections.Generic;
using TalbeDex;
using WDLog;

namespace BriroTor
{
    public abstract class DiscoveryEngineBase
    {
        protected Logger _Logger;

        /// <summary>
        /// Publicly settable; DeviceDiscovery reads it on every engine to decide whether a round
        /// has ended.
        /// </summary>
        public bool IsScanning { get; set; }
        public bool IsLogDiscoveryEvents { get; set; }

        public delegate void DeviceAddedDelegate(Device device);
        public delegate void DeviceRemovedDelegate(Device device);
        public delegate void DiscoveryFinishedDelegate();
        public event DeviceAddedDelegate DeviceAdded;
        public event DeviceRemovedDelegate DeviceRemoved;
        public event DiscoveryFinishedDelegate DiscoveryFinished;

        /// <summary>
        /// Each Fire method checks for handlers first, so raising an event with no subscribers does
        /// nothing.
        /// </summary>
        protected void FireDeviceAddedEvent(Device device)
        {
            if (DeviceAdded != null)
                DeviceAdded(device);
        }
        protected void FireDeviceRemovedEvent(Device device)
        {
            if (DeviceRemoved != null)
                DeviceRemoved(device);
        }
        protected void FireDiscoveryFinishedEvent()
        {
            if (DiscoveryFinished != null)
                DiscoveryFinished();
        }

        protected Logger Logger
        {
            get
            {
                // Created on first read when none was set, so a derived engine always gets a
                // logger.
                if (_Logger == null)
                {
                    _Logger = new Logger();
                }
                return _Logger;
            }
            set
            {
                _Logger = value;
            }
        }

        public abstract void Init(List<DiscoverableDevice> DeviceTypes, string appFolderPath, string appLogFolder);
        public abstract string GetVersion();
        public abstract void StartScanning();
        public abstract void StopScanning();
        public abstract void Monitor();
        public abstract void Uninit();
    }
}
