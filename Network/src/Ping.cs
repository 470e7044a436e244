using System.Net.NetworkInformation;

namespace Network
{
    /// <summary>
    /// Description of Ping.
    /// </summary>
    public class Ping : IPing
    {
        /// <summary>
        /// Sends a Ping request
        /// </summary>
        /// <param name="ipAddress">The IP Address to ping.</param>
        /// <param name="timeout">The timeout in milliseconds.</param>
        /// <returns>The status of the ping.</returns>
        public IPStatus Send(string ipAddress, int timeout)
        {
            using (var pingSender = new System.Net.NetworkInformation.Ping())
            {
                PingReply reply = pingSender.Send(ipAddress, timeout);
                return reply.Status;
            }
        }
    }
}
