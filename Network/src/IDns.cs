using System.Collections.Generic;
using System.Net;

namespace Network
{
    /// <summary>
    /// The DNS service that device discovery uses to find the host and the addresses around it.
    /// </summary>
    public interface IDns
    {
        /// <summary>
        /// Returns the hostname for the current computer.
        /// </summary>
        string GetHostName();

        /// <summary>
        /// Gets a list of all the IP addresses associated with the specified hostname.
        /// </summary>
        List<IPAddress> GetIPAddressesOfHostname(string hostName);

        /// <summary>
        /// Adds sequential numbers to the last octet of the host IP address and stores it in the list.
        /// </summary>
        int AddToIPList(IPAddress hostIpAddress, List<string> ipAddresses, bool skipSelf);

        /// <summary>
        /// Converts an IPAddress to a string.
        /// </summary>
        string IPAddressToString(IPAddress ipAddress);
    }
}
