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
            string dll = Path.Combine(AppContext.BaseDirectory, "NasDevice.dll");
            ProcessStartInfo info = new ProcessStartInfo("dotnet", "\"" + dll + "\" " + address + " \"" + Storage + "\" " + options)
            {
                RedirectStandardInput = true,
                UseShellExecute = false,
            };
            _Process = Process.Start(info);
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient(address, 80))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException("NAS stand-in did not start on " + address);
        }

        public string Address { get; private set; }

        public string Storage { get; private set; }

        /// <summary>
        /// Closes its input so it stops as a device is switched off (SSDP byebye first).
        /// </summary>
        public void Dispose()
        {
            if (!_Process.HasExited)
            {
                _Process.StandardInput.Close();
                if (!_Process.WaitForExit(10000))
                {
                    _Process.Kill();
                }
            }
            _Process.Dispose();
        }
    }
}
