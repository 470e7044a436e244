using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Backend.Tests
{
    /// <summary>
    /// Runs the NAS stand-in (stubs/NasDevice) on a test address with a fresh storage folder.
    /// </summary>
    public sealed class NasStandIn : IDisposable
    {
        private readonly Process _Process;

        public NasStandIn(string address, string options = "")
        {
            Address = address;
            Storage = Path.Combine(Path.GetTempPath(), "nas-" + Guid.NewGuid().ToString("N"));
            _Process = Start("NasDevice.dll", address + " \"" + Storage + "\" " + options, address, 80);
        }

        /// <summary>
        /// Starts a stand-in program of the test output and waits until it listens on address:port.
        /// </summary>
        internal static Process Start(string dll, string arguments, string address, int port)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, dll) + "\" " + arguments)
            {
                RedirectStandardInput = true,
                UseShellExecute = false,
            };
            Process process = Process.Start(info);
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient(address, port))
                    {
                        return process;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException(dll + " did not start on " + address);
        }

        /// <summary>
        /// Closes a stand-in's input so it stops as a device is switched off (SSDP byebye first).
        /// </summary>
        internal static void Stop(Process process)
        {
            if (!process.HasExited)
            {
                process.StandardInput.Close();
                if (!process.WaitForExit(10000))
                {
                    process.Kill();
                }
            }
            process.Dispose();
        }

        public string Address { get; private set; }

        public string Storage { get; private set; }

        public void Dispose()
        {
            Stop(_Process);
        }
    }
}
