/*
 * Finds UPnP devices on the local IPv4 network and reports them through events. Refresh runs an
 * SSDP M-SEARCH over a broadcast UDP socket, then a blocking search through the COM UPnP device
 * finder, and finally raises DiscoveryFinished. MonitorBroadcast separately keeps listening for
 * multicast alive and byebye announcements. Every path records what it has seen in a sorted
 * working set, locked on itself, so a device reached by several paths or answers is reported once
 * per Refresh. For URL-based finds, a thread-pool task fetches the description XML and raises
 * DeviceAdded; include and exclude lists filter by exact type string, and Stop sets a flag that
 * ends loops and silences events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using System.IO;
using System.Threading;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using UPNPLib;

namespace TalbeDex
{
    /// <summary>
    /// One instance holds a single monitor socket, one receive buffer and one working set; Refresh
    /// blocks its caller until both searches and all description fetches it started have ended.
    /// </summary>
    public class UPnP
    {
        // Discovery variables
        private bool IsCancelRequestPending = false;

        /// <summary>
        /// Matched with Contains against the lowercased NTS header, so these values must stay
        /// lowercase.
        /// </summary>
        const string SsdpAliveNts = "ssdp:alive";
        const string SsdpByeByeNts = "ssdp:byebye";
        /// <summary>
        /// Multicast hop limit set on the search socket.
        /// </summary>
        const ushort SocketTtl = 4;

        // Request Message
        //
        const string discovery_request =
            "M-SEARCH * HTTP/1.1\r\n" +
            "HOST: 239.255.255.250:1900\r\n" +
            "MAN: \"ssdp:discover\"\r\n" +
            "ST: ssdp:all\r\n" +          //Note: the UPnP discover protocol say M-SEARCH reqeust should be 'ST: upnp:all'. But in reality we need to use 'ssdp:all' (e.g., WMP responds to ssdp:all but not upnp:all).
            "MX: 3\r\n" +
            "\r\n";

        /// <summary>
        /// DeviceAdded is raised from thread-pool fetch tasks or from the Refresh thread,
        /// DeviceRemoved from the receive callback and DiscoveryFinished from the Refresh thread;
        /// none is raised after Stop until the next Refresh.
        /// </summary>
        public event DeviceAddedDelegate DeviceAdded;
        public event DeviceRemovedDelegate DeviceRemoved;
        public event DiscoveryFinishedDelegate DiscoveryFinished;

        public delegate void DeviceAddedDelegate(Device device);
        public delegate void DeviceRemovedDelegate(Device device);
        public delegate void DiscoveryFinishedDelegate();

        /// <summary>
        /// Overwritten by EndReceiveFrom with the sender of each datagram; the byebye branch reads
        /// it to learn which host left.
        /// </summary>
        private System.Net.EndPoint _RemoteEndPoint;
        /// <summary>
        /// Created on first use by DoNormalUPnP and dropped after any failure so the next call
        /// builds a new one.
        /// </summary>
        private UPNPLib.UPnPDeviceFinder _FallbackFinder = null;
        /// <summary>
        /// Only the latest monitor socket is kept; closing it ends its receive chain in
        /// HandleReceive.
        /// </summary>
        private Socket _MonitorSocket;

        /// <summary>
        /// Holds description URLs from M-SEARCH and alive messages and bare IP strings from the COM
        /// finder; kept sorted for binary search and locked on itself by every reader and writer.
        /// </summary>
        SortedList<String> _WorkingSet = new SortedList<String>();
        /// <summary>
        /// Shared by every receive on the monitor socket; only one receive is pending at a time
        /// because HandleReceive re-arms only after it has decoded the text.
        /// </summary>
        byte[] MainBuffer = new byte[4096];

        /// <summary>
        /// Null or empty means every type is included; otherwise a type must equal an entry
        /// exactly, case-sensitive. Excluded types are rejected even when included.
        /// </summary>
        public List<string> IncludeDeviceTypes;
        public List<string> ExcludedDeviceTypes;

        public string[] DiscoverDeviceTypes
        {
            get
            {
                // Returns null while no include list is set; the array is a copy, so editing it
                // leaves the filter unchanged.
                return IncludeDeviceTypes?.ToArray<string>();
            }
            set
            {
                IncludeDeviceTypes = value.ToList<string>();
            }
        }

        /// <summary>
        /// Runs synchronously on the caller's thread: M-SEARCH first, then the COM finder, each
        /// skipped when its flag is false or Stop was called.
        /// </summary>
        public void Refresh(bool doMSearch = true, bool doNormalUPnP = true)
        {
            // Cleanup for the repeat of discovery
            this.IsCancelRequestPending = false;

            // Clearing the set lets devices found in an earlier Refresh be reported again.
            lock (_WorkingSet)
            {
                this._WorkingSet.Clear();
            }

            // First, do the M-SEARCH discovery
            if (doMSearch && !this.IsCancelRequestPending)
                this.DoMSearchDiscovery();

            // Second do the normal UPnP search
            if (doNormalUPnP && !this.IsCancelRequestPending)
                this.DoNormalUPnP();

            // Raised even when both flags are false, unless Stop was called meanwhile.
            this.OnDiscoveryFinished();

        }

        public void Stop()
        {
            // The blocking COM search and running fetches go on, but loops exit at their next
            // check and no event is raised until Refresh resets the flag.
            this.IsCancelRequestPending = true;
        }

        private void OnDeviceAdded(Device device)
        {
            if (!this.IsCancelRequestPending) DeviceAdded?.Invoke(device);
        }

        private void OnDeviceRemoved(Device device)
        {
            if (!this.IsCancelRequestPending) DeviceRemoved?.Invoke(device);
        }

        private void OnDiscoveryFinished()
        {
            if (!this.IsCancelRequestPending) DiscoveryFinished?.Invoke();
        }

        // Event when a datagram is received
        //
        private void HandleReceive(IAsyncResult result)
        {
            // Callback for each datagram on the monitor socket: alive announcements with a new
            // location start a description fetch, byebye announcements remove the sender's entries
            // and raise DeviceRemoved.
            try
            {
                // The state array built by MonitorBroadcast carries the socket as element 0.
                object[] param = result.AsyncState as object[];
                Socket soc = param[0] as Socket;

                try
                {
                    int bytes = soc.EndReceiveFrom(result, ref _RemoteEndPoint);

                    string recMessage = Encoding.ASCII.GetString(MainBuffer, 0, bytes);

                    // Search requests from other control points arrive on the same port and are
                    // skipped.
                    if (!recMessage.ToLower().StartsWith("m-search *"))
                    {
                        string[] lines = recMessage.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

                        string loc = string.Empty;
                        string nt = string.Empty;

                        Device device = null;

                        // Device stays null unless the message has a matching NT, an alive or
                        // byebye NTS and a USN line, so any other message falls through without
                        // effect.
                        bool added = true;

                        foreach (string line in lines)
                        {
                            if (line.ToLower().StartsWith("nt:"))
                            {
                                // For "NT: upnp:rootdevice", Substring(3) leaves "
                                // upnp:rootdevice" and Trim gives the type checked by the filter.
                                nt = line.Substring(3).Trim();

                                if (this.IsMatchingDevice(nt))
                                {
                                    //Note: "nts:" spec is to indicate notification messages
                                    foreach (string l in lines)
                                    {
                                        // All lines are searched for NTS, so it may come before or
                                        // after NT.
                                        if (l.ToLower().StartsWith("nts:"))
                                        {
                                            if (l.ToLower().Contains(SsdpAliveNts))
                                            {
                                                if ((device = this.ParseDevice(recMessage)) != null)
                                                {
                                                    added = true;
                                                    continue;
                                                }
                                            }
                                            if (l.ToLower().Contains(SsdpByeByeNts))
                                            {
                                                if ((device = this.ParseDevice(recMessage)) != null)
                                                {
                                                    added = false;
                                                }
                                            }
                                        }

                                    }
                                }
                            }
                            if (line.ToLower().StartsWith("location:"))
                            {
                                // "location:" is nine characters, so what remains after trimming
                                // is the description URL.
                                loc = line.Substring(9).Trim();
                            }
                        }

                        // An alive needs a location to fetch; a byebye is handled without one.
                        if ((loc != string.Empty || !added) && device != null)
                        {
                            if (added)
                            {
                                lock (_WorkingSet)
                                {
                                    bool exists = IsInWorkingSet(loc);

                                    if (!exists)
                                    {
                                        // The URL is recorded before the fetch starts, so a repeat
                                        // announcement during the fetch is ignored; DeviceAdded
                                        // comes later from the task and only if the description
                                        // loads.
                                        this._WorkingSet.InsertSorted(loc);
                                        Task.Factory.StartNew(() => this.IdentifyDeviceTask(this, loc), TaskCreationOptions.PreferFairness);
                                    }
                                }
                            }
                            else
                            {
                                // A byebye has no location, so the entries of the sender's address
                                // go, and its next alive adds the device again.
                                string sender = ((IPEndPoint)_RemoteEndPoint).Address.ToString();
                                lock (_WorkingSet)
                                {
                                    // COM-finder entries are bare IP strings and the others are
                                    // URLs, so both forms are matched; RemoveAll keeps the
                                    // remaining order, so the list stays sorted.
                                    this._WorkingSet.RemoveAll(s => s == sender || (Uri.TryCreate(s, UriKind.Absolute, out Uri uri) && uri.Host == sender));
                                }
                                this.OnDeviceRemoved(device);
                            }
                        }
                    }
                }
                finally
                {
                    // Re-armed in finally so a bad datagram does not end listening; once the
                    // socket is closed these calls throw and the outer catch ends the chain.
                    soc.BeginReceiveFrom(MainBuffer, 0, 4096, SocketFlags.None, ref _RemoteEndPoint, new AsyncCallback(HandleReceive), param);
                }
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
        }

        // Open a socket and start listener for incoming UPnP announcements.
        //
        public void MonitorBroadcast()
        {
            // A second call closes the socket of the first.
            if (_MonitorSocket != null)
            {
                _MonitorSocket.Close();
            }

            // init ipv4 socket
            Socket newSock = _MonitorSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Set before Bind so port 1900 can be shared with other SSDP listeners on the host.
            newSock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

            // Joins the SSDP multicast group once per non-loopback IPv4 interface, on its first
            // IPv4 address that accepts the join; a failed join moves on to the next address.
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }
                try
                {
                    if (ni.Supports(NetworkInterfaceComponent.IPv4))
                    {
                        var ipProperties = ni.GetIPProperties();

                        // Find the v4 address
                        foreach (var unicastAddress in ipProperties.UnicastAddresses)
                        {
                            if (unicastAddress.Address.AddressFamily == AddressFamily.InterNetwork)
                           {
                                try
                                {
                                    newSock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(IPAddress.Parse("239.255.255.250"), unicastAddress.Address));
                                    break;
                                }
                                catch (Exception e)
                                {
                                    e.ToString();
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    e.ToString();
                }
            }

            // bind socket
            //
            IPEndPoint localEndPoint = new IPEndPoint(System.Net.IPAddress.Any, 1900);
            // Bound to every local address so announcements from all joined interfaces arrive on
            // this one socket.
            newSock.Bind(localEndPoint);

            // Address 0 equals IPAddress.Any; each receive replaces it with the actual sender.
            _RemoteEndPoint = new IPEndPoint(0, 1900);

            // Start receiving
            newSock.BeginReceiveFrom(MainBuffer, 0, 4096, SocketFlags.None, ref _RemoteEndPoint, new AsyncCallback(HandleReceive), new object[] { newSock });
        }

        /// <summary>
        /// Sends the search, reads responses until 1.5 s pass with nothing received, then waits for
        /// every description fetch it started.
        /// </summary>
        private void DoMSearchDiscovery()
        {
            List<Task> tasks = new List<Task>();

            try
            {
                using (Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    // Needed to send to the broadcast address below.
                    sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                    sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, SocketTtl);

                    sock.ReceiveTimeout = 1500;

                    byte[] requestBytes = Encoding.ASCII.GetBytes(discovery_request);
                    IPEndPoint remoteEndPoint = new IPEndPoint(IPAddress.Broadcast, 1900);

                    byte[] buffer = new byte[0x1000];

                    // Three copies are sent; repeated answers from one device carry the same
                    // location and are dropped by the working-set check.
                    sock.SendTo(requestBytes, remoteEndPoint);
                    sock.SendTo(requestBytes, remoteEndPoint);
                    sock.SendTo(requestBytes, remoteEndPoint);

                    int ret = 0;

                    do
                    {
                        // Reset so that a timeout or other exception leaves 0 and ends the loop.
                        ret = 0;
                        string address = string.Empty;
                        string st = string.Empty;
                        bool isMatching = false;

                        try
                        {
                            // After 1500 ms with no datagram this throws SocketException, caught
                            // below.
                            ret = sock.Receive(buffer);
                            string text = Encoding.ASCII.GetString(buffer, 0, ret);

                            string[] lines = text.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

                            foreach (string line in lines)
                            {
                                if (line.ToLower().StartsWith("location:"))
                                {
                                    try
                                    {
                                        address = line.Substring(9).Trim();
                                    }
                                    catch { }
                                }
                                if (line.ToLower().StartsWith("st:"))
                                {
                                    // A response lacking ST leaves isMatching false and is ignored
                                    // even when it has a location.
                                    st = line.Substring(3).Trim();

                                    // Only the configured device types are handled.
                                    isMatching = this.IsMatchingDevice(st);
                                }
                            }
                        }
                        catch (WebException) { }
                        catch (SocketException) { }

                        catch (Exception ex) { ex.ToString(); };

                        if (address != string.Empty)
                        {
                            if (isMatching)
                            {
                                lock (_WorkingSet)
                                {
                                    bool exists = IsInWorkingSet(address);

                                    if (!exists)
                                    {
                                        this._WorkingSet.InsertSorted(address);
                                        // Tasks are collected so the wait below can block until
                                        // each fetch has ended.
                                        Task task = Task.Factory.StartNew(() => this.IdentifyDeviceTask(this, address), TaskCreationOptions.PreferFairness);

                                        tasks.Add(task);
                                    }
                                }
                            }
                        }
                    }
                    while (ret > 0 && !this.IsCancelRequestPending);
                }
            }
            catch (Exception ex)
            {
                ex.ToString();
            }

            if (!this.IsCancelRequestPending)
            {
                int count = tasks.Count;

                while (count != 0)
                {
                    if (this.IsCancelRequestPending) break;

                    // Walking from the end lets RemoveAt drop an item without shifting entries not
                    // yet visited.
                    for (int i = count - 1; i >= 0; i--)
                    {
                        if (this.IsCancelRequestPending) break;

                        // break leaves the switch and reaches RemoveAt for finished tasks;
                        // continue moves on to the next task.
                        switch (tasks[i].Status)
                        {
                            case TaskStatus.Created:
                            case TaskStatus.WaitingForActivation:
                            case TaskStatus.WaitingToRun:
                            case TaskStatus.Running:
                            case TaskStatus.WaitingForChildrenToComplete:
                                continue;
                            case TaskStatus.RanToCompletion:
                            case TaskStatus.Canceled:
                            case TaskStatus.Faulted:
                                break;
                            default:
                                continue;
                        }

                        tasks.RemoveAt(i);
                    }

                    // Polls every 100 ms until all fetches finish or Stop is called.
                    Thread.Sleep(100);
                    count = tasks.Count;
                }
            }
        }

        /// <summary>
        /// Reports matching root devices from the COM finder directly, skipping any whose IP or
        /// description URL is already in the working set.
        /// </summary>
        private void DoNormalUPnP()
        {
            try
            {
                if (this._FallbackFinder == null)
                    this._FallbackFinder = new UPnPDeviceFinder();

                // Make the discovery only when not being cancelled.
                // But it's BLOCKING so no cancellation during the execution.
                var devices = this._FallbackFinder.FindByType("upnp:rootdevice", 0);

                if (devices != null)
                {
                    foreach (UPnPDevice found in devices)
                    {
                        if (this.IsCancelRequestPending) break;

                        // Filters on the device's own type, not on the root-device search target.
                        if (this.IsMatchingDevice(found.Type))
                        {
                            // Not all the devices return UDN. So, go with IP addresses, and with the
                            // description URL that M-SEARCH keeps.

                            Device device = new Device(found);

                            lock (_WorkingSet)
                            {
                                // The URL check catches devices already found by M-SEARCH or
                                // alive, which store their description URL.
                                bool exists = IsInWorkingSet(device.IP) || IsInWorkingSet(device.DocumentURL);

                                if (!exists)
                                {
                                    // The IP, not the URL, is stored, so a later alive from this
                                    // device still finds its URL absent and starts a fetch.
                                    this._WorkingSet.InsertSorted(device.IP);
                                    // Handlers run while the working-set lock is held.
                                    this.OnDeviceAdded(device);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this._FallbackFinder = null;
                ex.ToString();
            }
        }

        /// <summary>
        /// Builds a Device from the first USN header alone, without fetching anything; returns null
        /// when there is none, which makes HandleReceive ignore the message.
        /// </summary>
        private Device ParseDevice(string resp)
        {
            string[] lines = resp.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string line in lines)
            {
                if (line.ToLower().StartsWith("usn:"))
                {
                    string usn = line.Substring(4).Trim();

                    return new Device(usn);
                }
            }

            return null;
        }

        /// <summary>
        /// Kept in a field and given the instance as a parameter; fetches only the description
        /// document at address.
        /// </summary>
        private Action<UPnP, string> IdentifyDeviceTask = new Action<UPnP, string>((upnp, address) =>
        {
            try
            {
                // only fetch the description document.  No need to fetch the entire device tree.
                //
                Uri uri = new Uri(address);
                HttpWebRequest request = WebRequest.Create(uri) as HttpWebRequest;

                using (WebResponse response = request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream))
                {
                    XmlDocument doc = new XmlDocument();
                    // A null resolver keeps the load from fetching external DTDs or entities.
                    doc.XmlResolver = null;
                    doc.Load(reader);

                    // The indexer gives the root's first child element named device; a document
                    // without one raises no event.
                    XmlElement device = doc.DocumentElement["device"];

                    if (device != null)
                    {
                        Device deviceObj = new Device(doc.DocumentElement["device"], doc.CreateNavigator(), address);
                        upnp.OnDeviceAdded(deviceObj);
                    }
                }

            }
            catch (Exception ex)
            {
                // On any failure the device is not reported, and its URL stays in the working set,
                // so it is not fetched again before the next Refresh.
                ex.ToString();
            }

            return;
        });

        private bool IsMatchingDevice(string type)
        {
            // For example, with an empty include list and exclude list ["x"], "y" matches and "x"
            // does not.
            return this.IsIncludedDevice(type) && !this.IsExcludedDevice(type);
        }

        private bool IsIncludedDevice(string type)
        {
            return this.IncludeDeviceTypes == null || this.IncludeDeviceTypes.Count == 0 || this.IncludeDeviceTypes.Contains(type);
        }

        private bool IsExcludedDevice(string type)
        {
            return this.ExcludedDeviceTypes != null && this.ExcludedDeviceTypes.Count > 0 && this.ExcludedDeviceTypes.Contains(type);
        }

        /// <summary>
        /// Contains is the binary-search version from SortedList, correct only because every insert
        /// goes through InsertSorted.
        /// </summary>
        private bool IsInWorkingSet(string entry)
        {
            return this._WorkingSet != null && this._WorkingSet.Count > 0 && this._WorkingSet.Contains(entry);
        }
    }

    /// <summary>
    /// Sorted List
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class SortedList<T> : List<T>
    {
        /// <summary>
        /// BinarySearch returns the item's index, or the complement of its insertion point. With
        /// ["a","c"], inserting "b" gives ~1 = -2, flipped back to 1, so "b" goes at 1; inserting
        /// "c" again finds index 1 and adds nothing. Returns the index in both cases.
        /// </summary>
        public int InsertSorted(T item)
        {
            int index = base.BinarySearch(item);
            if (index < 0)
            {
                index = ~index;
                base.Insert(index, item);
            }
            return index;
        }

        /// <summary>
        /// Hides the linear List&lt;T&gt;.Contains with a binary search, which gives right answers
        /// only while the list is sorted.
        /// </summary>
        public bool Contains(T item)
        {
            int index = base.BinarySearch(item);
            return index >= 0;
        }
    }
}
