/*
 * Measures how long a TCP connect to port 80 of the device takes. A refused or unreachable
 * connection throws from Connect, which fails the test before any result is added.
 */
namespace WDNetAnalyzer.DeviceTests
{
    using System.Diagnostics;
    using System.Net.Sockets;

    /// <summary>
    ///   Opens a TCP connection to the device's REST port.
    /// </summary>
    internal class ConnectionTest : Test
    {
        private const int RestPort = 80;

        internal ConnectionTest()
            : base("ConnectionTest")
        {
        }

        public override void Run(TestInformation information)
        {
            Stopwatch sw = Stopwatch.StartNew();
            using (TcpClient client = new TcpClient())
            {
                client.Connect(information.IpAddress, RestPort);
            }

            this.AddResult("Port", RestPort);
            // Elapsed also covers creating and disposing the client, not only the handshake.
            this.AddResult("ConnectMilliseconds", sw.Elapsed.TotalMilliseconds);
        }
    }
}
