using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Network
{
    /// <summary>
    /// A simple DNS service implementation that has methods for getting hostnames, IP addresses, DNS entries, and more.
    /// </summary>
    public class Dns : IDns
    {
        /// <summary>
        /// Returns the hostname for the current computer.
        /// </summary>
        /// <returns>The hostname for the current computer.</returns>
        public string GetHostName()
        {
            // Every lookup in this class swallows failures and returns empty or null instead of
            // throwing.
            string hostName = string.Empty;

            try
            {
                hostName = System.Net.Dns.GetHostName();
            }
            catch { }

            return hostName;
        }

        /// <summary>
        /// Returns the hostname for the specified IP address.
        /// </summary>
        /// <param name="ipAddress">The specified IP address for which to get the hostname.</param>
        /// <returns>The hostname for the specified IP address.</returns>
        public string GetHostnameByIpAddress(string ipAddress)
        {
            string hostName = string.Empty;

            try
            {
                IPHostEntry hostEntry = GetHostEntry(ipAddress);

                if (hostEntry != null)
                {
                    hostName = hostEntry.HostName;
                }
            }
            catch { }

            return hostName;
        }

        /// <summary>
        /// Gets a list of all the IP addresses associated with the current computer.
        /// </summary>
        /// <returns>A list of all the IP addresses associated with the current computer.</returns>
        public List<string> GetHostIPAddresses()
        {
            var hostIpAddresses = new List<string>();

            try
            {
                string hostName = GetHostName();

                // Resolves the local host name, so the result depends on DNS rather than the
                // adapter settings.
                List<IPAddress> ipAddressList = GetIPAddressesOfHostname(hostName);
                hostIpAddresses = ipAddressList.Select(ipAddr => ipAddr.ToString()).ToList();
            }
            catch { }

            return hostIpAddresses;
        }

        /// <summary>
        /// Gets a list of all the IP addresses associated with the specified hostname.
        /// </summary>
        /// <param name="hostName">The hostname used to look up the IP addresses.</param>
        /// <returns>A list of all the IP addresses associated with the specified hostname.</returns>
        public List<IPAddress> GetIPAddressesOfHostname(string hostName)
        {
            List<IPAddress> ipAddresses = new List<IPAddress>();

            try
            {
                IPHostEntry hostEntry = GetHostEntry(hostName);

                if ((hostEntry != null) && (hostEntry.AddressList != null))
                {
                    ipAddresses = hostEntry.AddressList
                                    .Where(ipAddress => ipAddress.AddressFamily.ToString() == AddressFamily.InterNetwork.ToString())
                                    .OrderByDescending(x => x.ToString())
                                    .ToList();
                }
            }
            catch { }

            return ipAddresses;
        }

        /// <summary>
        /// Returns all the DNS information for the specified host or IP address.
        /// </summary>
        /// <param name="hostNameOrAddress">The host name or IP address</param>
        /// <returns>All the DNS information for the specified host or IP address.</returns>
        public IPHostEntry GetHostEntry(string hostNameOrAddress)
        {
            IPHostEntry hostEntry = null;

            try
            {
                hostEntry = System.Net.Dns.GetHostEntry(hostNameOrAddress);
            }
            catch { }

            return hostEntry;
        }

        /// <summary>
        /// Adds sequential numbers to the last octet of the host IP address and stores it in the list.
        /// </summary>
        public int AddToIPList(IPAddress hostIpAddress, List<string> ipAddresses, bool skipSelf = false)
        {
            // Assumes an IPv4 address; an IPv6 address yields 16 bytes and only the first four are
            // used.
            byte[] addressBytes = hostIpAddress.GetAddressBytes();

            // Generates host numbers 1 to 254, skipping 0 and 255; with skipSelf the host's own
            // last octet is left out.
            for (byte i = 1; i < 255; i++)
            {
                if (skipSelf)
                {
                    if (i != addressBytes[3])
                    {
                        ipAddresses.Add(IPAddressBytesToString(addressBytes[0], addressBytes[1], addressBytes[2], i));
                    }
                }
                else
                {
                    ipAddresses.Add(IPAddressBytesToString(addressBytes[0], addressBytes[1], addressBytes[2], i));
                }
            }

            // Returns the total list size, including any entries the caller already added.
            return ipAddresses.Count;
        }

        /// <summary>
        /// Converts an IPAddress to a string.
        /// </summary>
        /// <param name="ipAddress">The IPAddress to convert to a string.</param>
        /// <returns>The string value of the IP address.</returns>
        public string IPAddressToString(IPAddress ipAddress)
        {
            byte[] addressBytes = ipAddress.GetAddressBytes();
            return IPAddressBytesToString(addressBytes[0], addressBytes[1], addressBytes[2], addressBytes[3]);
        }

        /// <summary>
        /// Converts the 4 bytes of an IPAddress into a string.
        /// </summary>
        /// <returns>A string representation of the 4 bytes of the IP address</returns>
        public string IPAddressBytesToString(byte a, byte b, byte c, byte d)
        {
            return string.Format("{0}.{1}.{2}.{3}", a, b, c, d);
        }

        /// <summary>
        /// Returns the list of subnetmask for the specified list of IP Addresses
        /// </summary>
        /// <param name="ipAddresses">The list of IP Addresses to get the subnetmasks for.</param>
        /// <returns>The list of subnetmasks</returns>
        public List<IPAddress> GetSubnetMasks(List<IPAddress> ipAddresses)
        {
            var subnetMasks = new List<IPAddress>();

            // Addresses with no matching local interface are silently skipped, so the result can
            // be shorter than the input.
            foreach (var ipAddr in ipAddresses)
            {
                try
                {
                    var subnetMask = GetSubnetMask(ipAddr);
                    subnetMasks.Add(subnetMask);
                }
                catch { }
            }

            return subnetMasks;
        }

        /// <summary>
        /// Gets the subnetmask of an IP Address.
        /// </summary>
        public IPAddress GetSubnetMask(IPAddress ipAddress)
        {
            foreach (NetworkInterface netInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation addrInfo in netInterface.GetIPProperties().UnicastAddresses)
                {
                    // Only addresses bound to a local interface match; anything else ends in the
                    // ArgumentException below.
                    if (addrInfo.Address.AddressFamily == AddressFamily.InterNetwork && ipAddress.Equals(addrInfo.Address))
                    {
                        return addrInfo.IPv4Mask;
                    }
                }
            }
            throw new ArgumentException(string.Format("Can't find subnetmask for IP address '{0}'", ipAddress));
        }
    }
}
