/*
 * Sends PingCount pings to the device one after another with the configured buffer size, timeout
 * and fragmentation setting, and records every round-trip time. The first reply that is not
 * Success throws and ends the test without results.
 */
namespace WDNetAnalyzer.DeviceTests
{
    using System.Net.NetworkInformation;

    /// <summary>
    ///   Pings the device PingCount times; a lost reply fails the test.
    /// </summary>
    internal class PingTest : Test
    {
        internal PingTest()
            : base("PingTest")
        {
        }

        public override void Run(TestInformation information)
        {
            byte[] buffer = new byte[information.PingBufferSize];
            // DontFragment is the inverse of CanFragmentPing.
            PingOptions options = new PingOptions { DontFragment = !information.CanFragmentPing };
            long[] roundTrips = new long[information.PingCount];
            using (Ping ping = new Ping())
            {
                for (int i = 0; i < roundTrips.Length; i++)
                {
                    PingReply reply = ping.Send(information.IpAddress, information.PingTimeout, buffer, options);
                    if (reply.Status != IPStatus.Success)
                    {
                        throw new PingException("Ping " + (i + 1) + " of " + roundTrips.Length + " to " + information.IpAddress + ": " + reply.Status);
                    }

                    roundTrips[i] = reply.RoundtripTime;
                }
            }

            this.AddResult("Pings", roundTrips.Length);
            this.AddResult("BufferSize", buffer.Length);
            // Times are joined with spaces, so three pings of 3, 2 and 4 ms give "3 2 4". A
            // PingCount of 0 sends nothing and gives an empty string.
            this.AddResult("RoundTripMilliseconds", string.Join(" ", roundTrips));
        }
    }
}
