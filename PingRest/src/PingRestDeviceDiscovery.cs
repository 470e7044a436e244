using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.Net.NetworkInformation;

namespace PingRest
{
    /// <summary>
    /// Discover devices on network using ping, ARP and orion Rest service
    /// </summary>
    public class PingRestDeviceDiscovery
    {
        /// <summary>
        /// Event that returns the devices that were found
        /// </summary> 
        public event DeviceAddedDelegate DeviceAdded;

        /// <summary>
        /// Delegate for the DeviceAdded event
        /// </summary>
        /// <param name="device">Device object found</param>
        public delegate void DeviceAddedDelegate(Device device);

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="deviceModelNumbers">Device model numbers to look for (if left blank any device type will be returned)</param>
        /// <param name="logger">Log</param>
        public PingRestDeviceDiscovery(List<string> deviceModelNumbers = null, WDLog.Logger logger = null)
        {
            // A null logger turns logging off; Log checks IsLogging before every call.
            Logger = logger;
            IsLogging = (Logger != null);
           
            // Model numbers are stored upper-cased and sorted so IsMatchingDeviceType can
            // binary-search an upper-cased model number; both steps are needed or BinarySearch can
            // miss entries.
            DeviceTypes = new List<string>();
            if (deviceModelNumbers != null && deviceModelNumbers.Count > 0)
            {
                foreach (string deviceType in deviceModelNumbers)
                {
                    DeviceTypes.Add(deviceType.ToUpper());
                }

                // BinarySearch assumes this order; adding to DeviceTypes later without sorting
                // again would break matching.
                DeviceTypes.Sort();
            }

            ThreadStartDelay = 0;
            Dns = new Network.Dns();
            Ping = new Network.Ping();
            OrionFactory = new WDOrionAPI.OrionLiteFactory();
            // Default REST timeout of 5000 ms; Refresh always replaces it with its restTimeOut
            // argument.
            OrionFactory.RestCallTimeout = 5000;
        }

        /// <summary>
        /// Refreshes the scan and kicks off the discovery process
        /// </summary>
        /// <param name="restTimeOut">Timeout in milliseconds</param>
        /// <param name="blockSize">Thread count</param>
        public void Refresh(int restTimeOut, int blockSize = 10)
        {
            // The cancel flag is cleared here, so a Stop called before Refresh has no lasting
            // effect.
            IsCancelRequestPending = false;

            OrionFactory.RestCallTimeout = restTimeOut;
            List<IPAddress> ipAddresses = Dns.GetIPAddressesOfHostname(HostName);
            DoRestDiscovery(ipAddresses, blockSize);
        }

        /// <summary>
        /// Stop the discovery process
        /// </summary>
        public void Stop()
        {
            IsCancelRequestPending = true;
        }

        /// <summary>
        /// Logging object
        /// </summary>
        private WDLog.Logger Logger
        {
            get;
            set;
        }

        /// <summary>
        /// List of device types to filter for
        /// </summary>
        private List<string> DeviceTypes
        {
            get;
            set;
        }

        /// <summary>
        /// Cancel flag
        /// </summary>
        private bool IsCancelRequestPending
        {
            get;
            set;
        }

        /// <summary>
        /// Dns object
        /// </summary>
        private Network.IDns Dns
        {
            get;
            set;
        }

        /// <summary>
        /// Ping object
        /// </summary>
        private Network.IPing Ping
        {
            get;
            set;
        }

        /// <summary>
        /// Creates orion rest instances
        /// </summary>
        private WDOrionAPI.OrionLiteFactory OrionFactory
        {
            get;
            set;
        }

        /// <summary>
        /// Delay (in milliseconds) between thread creation
        /// </summary>
        private int ThreadStartDelay
        {
            get;
            set;
        }

        /// <summary>
        /// If true enable logging
        /// </summary>
        private bool IsLogging
        {
            get;
            set;
        }

        /// <summary>
        /// Lazy initialized property that returns the hostname of the local machine
        /// </summary>
        private string _HostName = "";
        private string HostName
        {
            get
            {
                if (string.IsNullOrEmpty(_HostName))
                {
                    // Looked up on first use and cached; an empty result is fetched again on every
                    // access.
                    _HostName = Dns.GetHostName();
                }

                return _HostName;
            }
        }

        /// <summary>
        /// Does REST discovery
        /// </summary>
        /// <param name="ipAddresses">Ip Addresses of the local machine</param>
        /// <param name="blockSize">Number of threads</param>
        private void DoRestDiscovery(List<IPAddress> ipAddresses, int blockSize)
        {
            // With no local addresses nothing is reported and no tasks are started.
            if (ipAddresses == null || ipAddresses.Count == 0) { return; }

            List<string> ipList = new List<string>();
            foreach (IPAddress ipAddress in ipAddresses)
            {
                // The address list built here, not the ARP table, decides what gets scanned; ARP
                // only marks which entries were seen.
                Dns.AddToIPList(ipAddress, ipList, true);
                // Every local address is reported as a device with only a host name, so it always
                // passes no model filter.
                ReportHostDevice(Dns.IPAddressToString(ipAddress), HostName);
            }

            List<string> arpIpAddresses = Network.Arp.GetDeviceList().Keys.ToList();

            Dictionary<string, bool> scanIpAddressDictionary = CreateScanIPDictionary(ipList, arpIpAddresses);
            LaunchDiscoveryTasks(scanIpAddressDictionary, blockSize);
        }

        /// <summary>
        /// Reports a discovered device after a local scan
        /// </summary>
        /// <param name="ipAddress">IP Address to report</param>
        /// <param name="hostName">Hostname of the devices</param>
        private void ReportHostDevice(string ipAddress, string hostName)
        {
            WDOrionAPI.Serializable.SystemInformation sysInfo = new WDOrionAPI.Serializable.SystemInformation();
            sysInfo.HostName = hostName;
            Device localHost = new Device(ipAddress, sysInfo);
            OnDeviceAdded(localHost);
        }

        /// <summary>
        /// Create a dictionary of scan ip addresses
        /// </summary>
        /// <param name="ipAddressList">IP Addresses to scan</param>
        /// <param name="arpIpAddresses">List of ip addresses from ARP</param>
        /// <returns>Key - IP Address, Value - True if ARP found this IP, false otherwise</returns>
        private Dictionary<string, bool> CreateScanIPDictionary(List<string> ipAddressList, List<string> arpIpAddresses)
        {
            Dictionary<string, bool> scanIpAddressDictionary = new Dictionary<string, bool>();

            foreach (string ipAddress in ipAddressList)
            {
                // Contains is a linear search, so building the map is proportional to the list
                // sizes multiplied together.
                scanIpAddressDictionary[ipAddress] = arpIpAddresses.Contains(ipAddress);
            }

            return scanIpAddressDictionary;
        }

        /// <summary>
        /// Thread delegate that does the brunt of the discovery
        /// </summary>
        private Action<PingRestDeviceDiscovery, string, bool, bool> DiscoveryTask = (dd, ipAddress, skipPing, skipIfRestFails) =>
        {
            dd.DoDiscovery(ipAddress, skipPing, skipIfRestFails);
        };

        /// <summary>
        /// Launches discovery tasks in the thread pool
        /// </summary>
        /// <param name="scanIpAddressDictionary">Key - IP Address, Value - True if ARP found this IP, false otherwise</param>
        /// <param name="blockSize">Number of threads to start</param>
        private void LaunchDiscoveryTasks(Dictionary<String, bool> scanIpAddressDictionary, int blockSize)
        {
            List<KeyValuePair<string, bool>> scanIpAddressList = scanIpAddressDictionary.ToList();

            // Each pass starts at most blockSize tasks and waits for all of them before the next
            // pass, so a slow block holds up the rest. Example: 25 addresses with blockSize 10 run
            // as blocks of 10, 10 and 5; with exactly 20 addresses the "<=" bound gives one extra
            // pass with an empty list. A blockSize of zero or less never advances listPosition.
            for (int listPosition = 0; listPosition <= scanIpAddressList.Count; listPosition += blockSize)
            {
                List<Task> tasks = new List<Task>();
                for (int index = 0; index < blockSize; index++)
                {
                    int position = listPosition + index;
                    if (position >= scanIpAddressList.Count) { break; }
                    KeyValuePair<string, bool> ipAndArpPair = scanIpAddressList[position];

                    // The ARP flag is passed as skipPing, so addresses already in the ARP table go
                    // straight to the REST call without a ping.
                    Task task = KickoffDiscoveryTask(ipAndArpPair.Key, ipAndArpPair.Value);
                    tasks.Add(task);
                }

                WaitForTasksToComplete(tasks);
            }
        }

        /// <summary>
        /// Waits for the tasks passed in to complete
        /// </summary>
        /// <param name="tasks">Tasks to complete</param>
        private void WaitForTasksToComplete(List<Task> tasks)
        {
            Task.WaitAll(tasks.ToArray());
        }

        /// <summary>
        /// Starts a discovery task
        /// </summary>
        /// <param name="ipAddress">Ip Address</param>
        /// <param name="skipPing">Don't send ping to target device</param>
        /// <param name="skipIfRestFails">True indicates we can skip if target device fails a REST call, false otherwise</param>
        /// <returns>Task handle</returns>
        private Task KickoffDiscoveryTask(string ipAddress, bool skipPing = false, bool skipIfRestFails = false)
        {
            // Runs on the calling thread, so a positive delay slows the launch of each whole
            // block.
            if (ThreadStartDelay > 0) { Thread.Sleep(ThreadStartDelay); }

            string ip = String.Copy(ipAddress);
            // LongRunning asks for a dedicated thread instead of a pool thread, since each task
            // blocks on ping and REST timeouts.
            Task task = Task.Factory.StartNew(() =>
            {
                DiscoveryTask(this, ip, skipPing, skipIfRestFails);
            }, TaskCreationOptions.LongRunning);

            return task;
        }

        /// <summary>
        /// Looks for matching devices based on specified types using REST call
        /// </summary>
        /// <param name="ipAddress">Address</param>
        /// <param name="skipPing">Skip sending ping to target</param>
        /// <param name="skipIfRestFails">Skip reporting the device if the REST call fails</param>
        private void DoDiscovery(string ipAddress, bool skipPing = false, bool skipIfRestFails = false)
        {
            WDOrionAPI.Serializable.SystemInformation sysInfo = null;

            try
            {
                // Cancellation is checked between each blocking step because Stop only sets a
                // flag; a ping or REST call already under way still runs to its timeout.
                if (IsCancelRequestPending) { return; }                
                if (skipPing || PingHost(ipAddress))
                {
                    if (IsCancelRequestPending) { return; }

                    // The REST client is disposed before the result is used; sysInfo has to be
                    // read inside this block.
                    using (WDOrionAPI.IOrion orion = OrionFactory.Create(ipAddress))
                    {
                        sysInfo = orion.GetSystemInformation();
                    }

                    if (IsCancelRequestPending) { return; }
                    // When REST fails and skipIfRestFails is false, the device is still reported
                    // with null system information, which Device exposes as RESTFailed.
                    if (sysInfo == null)
                    {
                        if (skipIfRestFails) { return; }
                    }

                    // A null sysInfo always passes the filter, so devices that answered ping but
                    // not REST are reported even when a model list is given.
                    if (IsMatchingDeviceType(sysInfo))
                    {
                        Device device = new Device(ipAddress, sysInfo);
                        // DeviceAdded is raised on a task thread, possibly from several tasks at
                        // once; handlers must marshal to a UI thread and be thread-safe.
                        OnDeviceAdded(device);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sends a ping to a specified IP address
        /// </summary>
        /// <param name="ipAddress">Destination device</param>
        /// <returns>True indicates ping success, false otherwise</returns>
        private bool PingHost(string ipAddress)
        {
            try
            {
                // 100 ms ping timeout; hosts that answer more slowly count as absent.
                IPStatus status = Ping.Send(ipAddress,100);
                return (status == IPStatus.Success);
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Determines if the system information indicates a device type to look for
        /// </summary>
        /// <param name="sysInfo">System information from the device</param>
        /// <returns>True if the device is what you were looking for</returns> 
        private bool IsMatchingDeviceType(WDOrionAPI.Serializable.SystemInformation sysInfo)
        {
            // A null or empty list turns filtering off and every device is accepted.
            if (DeviceTypes == null || DeviceTypes.Count == 0) { return true; }  // empty list means accept everything

            if (sysInfo == null || string.IsNullOrEmpty(sysInfo.ModelNumber)) { return true; } // Can't tell so let them decide

            // BinarySearch returns a negative value when nothing is found, so any index of zero or
            // more is a match.
            int index = DeviceTypes.BinarySearch(sysInfo.ModelNumber.ToUpper());
            return (index > -1);
        }

        /// <summary>
        /// Wrapper for logging
        /// </summary>
        /// <param name="location">Location info</param>
        /// <param name="message">Log message</param>
        private void Log(string location, string message)
        {
            if (IsLogging)
            {
                Logger.Log(location, message);
            }
        }

        /// <summary>
        /// Wrapper for device added event
        /// </summary>
        /// <param name="device">Device added</param>
        private void OnDeviceAdded(Device device)
        {
            // Checked again here so nothing is reported once Stop has been called, even for
            // results that came in before that.
            if (!IsCancelRequestPending)
            {
                // Handler exceptions from task threads are caught by the empty catch in
                // DoDiscovery and so are lost.
                DeviceAdded?.Invoke(device);
            }           
        }
    }
}
