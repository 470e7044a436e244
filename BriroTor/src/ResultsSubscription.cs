/*
 * Keeps one filtered view of discovery results and tells registered handlers when it changes. Each
 * subscriber object maps to one handler, which is attached to the Changed event, so re-subscribing
 * replaces the old handler rather than adding a second one. Device add and remove calls from
 * discovery pass through an optional list of device types. When that list is non-empty, only
 * devices whose UDN or model number matches a type reach Results. Every accepted change, and each
 * end of discovery, raises Changed synchronously on the caller's thread.
 */
using TalbeDex;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BriroTor
{
    public class ResultsSubscription
    {
        public delegate void OnNewResults(object sender, EventArgs e);
        public event OnNewResults Changed;
        public ResultsSubscription(object subscriber, OnNewResults subscriberHandler)
        {
            Init(subscriber, subscriberHandler, null);
        }
        public ResultsSubscription(object subscriber, OnNewResults subscriberHandler, DiscoverableDevice deviceType)
        {
            List<DiscoverableDevice>deviceTypes = null;
            if (deviceType != null)
            {
                deviceTypes = new List<DiscoverableDevice>();
                deviceTypes.Add(deviceType);
            }
            Init(subscriber, subscriberHandler, deviceTypes);
        }
        public ResultsSubscription(object subscriber, OnNewResults subscriberHandler, List<DiscoverableDevice> deviceTypes)
        {
            Init(subscriber, subscriberHandler, deviceTypes);
        }
        public DiscoveryResults Results { get; private set; }
        /// <summary>
        /// If the subscriber is already known, its old handler is detached before the new one is
        /// stored, so one object never has two live handlers. A null handler is still recorded as
        /// the subscriber's entry but attaches nothing.
        /// </summary>
        public void Subscribe(object subscriber, OnNewResults subscriberHandler)
        {
            OnNewResults subHandler;
            if (Subscribers.TryGetValue(subscriber, out subHandler))
            {
                // delete old handler
                if (subHandler != null)
                    Changed -= subHandler;
                // add new handler
                Subscribers[subscriber] = subscriberHandler;
            }
            else
                Subscribers.Add(subscriber, subscriberHandler);
            // setup event
            if (subscriberHandler != null)
                this.Changed += subscriberHandler;
        }
        public bool HasSubscriber(object subscriber)
        {
            return (Subscribers.TryGetValue(subscriber, out _));
        }
        public void Unsubscribe(object subscriber)
        {
            // The dictionary indexer throws if the subscriber was never added. The key is kept
            // with a null handler, so HasSubscriber still returns true afterwards, and a later
            // Subscribe treats it as an existing entry.
            OnNewResults subHandler = Subscribers[subscriber];
            Subscribers[subscriber] = null;
            if (subHandler != null)
                this.Changed -= subHandler;
        }
        public void AddOrUpdateDevice(TalbeDex.Device device)
        {
            // When filtering, a device that matches no configured type is dropped without raising
            // Changed. A matching one gets that type's four image paths copied onto it before it
            // is stored.
            if (IsFiltering())
            {
                DiscoverableDevice dd = FindMatchingDevice(device.UDN, device.ModelNumber);
                if (dd == null)
                    return;
                device.DeviceImagePath_Selected = dd.DeviceImagePath_Selected;
                device.DeviceImagePath_NotSelected = dd.DeviceImagePath_NotSelected;
                device.DeviceImagePath_Pressed = dd.DeviceImagePath_Pressed;
                device.DeviceImagePath_Rollover = dd.DeviceImagePath_Rollover;
            }
            Results.AddOrUpdateDevice(device);
            OnChanged(EventArgs.Empty);
        }
        public void OnDeviceRemoved(TalbeDex.Device device)
        {
            if (RemoveDevice(device))
                OnChanged(EventArgs.Empty);
        }
        public void OnDevicesRemoved(List<TalbeDex.Device> devices)
        {
            bool devicesRemoved = false;
            foreach (TalbeDex.Device device in devices)
            {
                if (RemoveDevice(device))
                    devicesRemoved = true;
            }
            if (devicesRemoved)
                OnChanged(EventArgs.Empty);
        }
        public void OnDiscoveryFinished()
        {
            OnChanged(EventArgs.Empty);
        }
        #region private members and functions
        private void Init(object subscriber, OnNewResults subscriberHandler, List<DiscoverableDevice> deviceTypes)
        {
            // Subscribers must exist before Subscribe runs, because Subscribe reads and writes it.
            Subscribers = new Dictionary<object, OnNewResults>();
            Subscribe(subscriber, subscriberHandler);
            // The caller's list is stored as is, not copied, so later changes to it change the
            // filter. A null or empty list becomes an empty list, which turns filtering off.
            if (deviceTypes != null && deviceTypes.Count > 0)
                DeviceTypes = deviceTypes;
            else
                DeviceTypes = new List<DiscoverableDevice>();
            Results = new DiscoveryResults();
        }
        private Dictionary<object, OnNewResults> Subscribers { get; set; }
        private List<DiscoverableDevice> DeviceTypes { get; set; }
        private DiscoverableDevice FindMatchingDevice(String uPnPDisoveryUri, String modelNumber)
        {
            if (String.IsNullOrEmpty(uPnPDisoveryUri) && String.IsNullOrEmpty(modelNumber))
                return null;
            // The device UDN is passed in as the discovery value. A type matches when either its
            // discovery URI or its model number equals the given value, and the first such type in
            // list order wins.
            return DeviceTypes.FirstOrDefault(x => (IsStringsMatch(x.UPnPDisoveryUri, uPnPDisoveryUri) || IsStringsMatch(x.ModelNumber, modelNumber)));
        }
        private bool IsMatchingUPnPDisoveryUri(String uPnPDisoveryUri)
        {
            if (String.IsNullOrEmpty(uPnPDisoveryUri))
                return false;
            DiscoverableDevice dd = DeviceTypes.FirstOrDefault(x => IsStringsMatch(x.UPnPDisoveryUri, uPnPDisoveryUri));
            return (dd!=null);
        }
        private bool IsMatchingModelNumber(String modelNumber)
        {
            if (String.IsNullOrEmpty(modelNumber))
                return false;
            DiscoverableDevice dd = DeviceTypes.FirstOrDefault(x => IsStringsMatch(x.ModelNumber, modelNumber));
            return (dd!=null);
        }
        /// <summary>
        /// Case-insensitive and culture-sensitive. An empty or null value matches nothing.
        /// </summary>
        private bool IsStringsMatch(String a, String b)
        {
            // String.Compare with ignoreCase true returns 0 for "MyCloud" and "mycloud", so they
            // match. A null b never matches a non-empty a.
            return (!String.IsNullOrEmpty(a) && String.Compare(a, b, true) == 0);
        }
        private bool IsFiltering()
        {
            return (DeviceTypes!=null && DeviceTypes.Count>0);
        }
        private void OnChanged(EventArgs e)
        {
            Changed?.Invoke(this, e);
        }
        /// <summary>
        /// When filtering, only a device that matches a configured type is passed to Results and
        /// reported as removed.
        /// </summary>
        private bool RemoveDevice(TalbeDex.Device device)
        {
            DiscoverableDevice dd = FindMatchingDevice(device.UDN, device.ModelNumber);
            // Without filtering every removal goes to Results and counts as removed, even if
            // Results never held that device.
            if (dd == null && IsFiltering())
                return false;
            Results.RemoveDevice(device);
            return true;
        }
        #endregion
    }
}
