/*
 * Keeps the list of discovered devices and tracks which one is current, marking it through
 * Device.IsSelected. Discovery results arrive through AddOrUpdateDevice and RemoveDevice, and both
 * fall back to SelectFirstDevice, so the first entry becomes current whenever the list is
 * non-empty and nothing is current. Reads of the list work on snapshots taken under a lock on the
 * private Devices list, and every method that reads or changes it after construction takes the
 * same lock. UserSelectedDevice is kept apart from CurrentDevice, and only ClearDevices resets
 * both.
 */
using System;
using System.Collections.Generic;
using TalbeDex;
using WDLog;

namespace BriroTor
{
    public class DiscoveryResults
    {
        public DiscoveryResults()
        {
            // Created here and never replaced, because the lock statements use this list as their
            // lock object.
            Devices = new List<Device>();
        }

        public List<Device> AvailableDevices
        {
            get 
            {
                // Returns a copy, so callers can enumerate it while discovery keeps changing the
                // list; the Device objects themselves are shared references.
                var deviceList = new List<Device>();
                lock (Devices)
                {
                    foreach (var device in Devices)
                    {
                        deviceList.Add(device);
                    }
                }
                return deviceList; 
            }
        }

        public Device CurrentDevice { get; private set; }

        private Device _UserSelectedDevice = null;
        public Device UserSelectedDevice
        {
            get { return _UserSelectedDevice; }
            // Stores whatever Device.Clone returns rather than the caller's reference.
            set { _UserSelectedDevice = Device.Clone(value); }
        }

        public string AvailableDevicesAsString
        {
            get
            {
                var deviceListing = "";
                lock (Devices)
                {
                    foreach (var device in Devices)
                    {
                        // Writes one line per device, each ending in a newline; an empty list
                        // gives an empty string.
                        deviceListing = deviceListing + device.FriendlyName + " " + device.IP + " " + device.ModelName + " " + device.ModelNumber + "\n";
                    }
                }
                return deviceListing;
            }
        }

        /// <summary>
        /// A device that matches an existing entry under Device.IpAddressEqualityComparer replaces it, and
        /// stays current if that entry was. Afterwards the first device becomes current if nothing
        /// is current yet.
        /// </summary>
        public void AddOrUpdateDevice(Device device)
        {
            lock (Devices)
            {
                var existingDevice = Devices.Find(d => Device.IpAddressEqualityComparer.Equals(d, device));
                if (existingDevice == null)
                {
                    Devices.Add(device);
                }
                else
                {
                    // Replaces the entry in place, so the device keeps its position in the list.
                    Devices[Devices.IndexOf(existingDevice)] = device;
                    if (CurrentDevice == existingDevice)
                    {
                        SelectDevice(device);
                    }
                }
            }

            SelectFirstDevice();
        }

        public void RemoveDevice(Device device)
        {
            bool wasRemovedDeviceCurrent = Equals(CurrentDevice, device);
            lock (Devices)
            {
                Devices.Remove(device);
            }

            if (wasRemovedDeviceCurrent)
            {
                CurrentDevice = null;
                SelectFirstDevice();
            }
        }

        public void SelectDevice(Device device)
        {
            // Passing the current device again does nothing, so IsSelected is not cleared and then
            // set again on the same object.
            if (device == CurrentDevice)
            {
                return;
            }

            if (CurrentDevice != null)
            {
                CurrentDevice.IsSelected = false;
            }
            CurrentDevice = device;
            CurrentDevice.IsSelected = true;
        }

        public void ClearDevices()
        {
            lock (Devices)
            {
                Devices.Clear();
            }
            _UserSelectedDevice = null;
            CurrentDevice = null;
        }

        private List<Device> Devices { get; set; }

        private void SelectFirstDevice()
        {
            lock (Devices)
            {
                if (CurrentDevice == null && Devices.Count > 0)
                {
                    CurrentDevice = Devices[0];
                    CurrentDevice.IsSelected = true;
                }
            }
        }
    }
}
