using System.Net.NetworkInformation;

namespace Network
{
    /// <summary>
    /// Sends a ping to a device.
    /// </summary>
    public interface IPing
    {
        /// <summary>
        /// Sends a Ping request
        /// </summary>
        /// <param name="ipAddress">The IP Address to ping.</param>
        /// <param name="timeout">The timeout in milliseconds.</param>
        /// <returns>The status of the ping.</returns>
        IPStatus Send(string ipAddress, int timeout);
    }
}
