// Stand-in for the Windows service manager's System.ServiceProcess.ServiceController on this
// machine: installed services are the init scripts in /etc/init.d, running ones those with a
// process of that name.
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController
    {
        private const string InitScripts = "/etc/init.d";

        private ServiceController(string serviceName)
        {
            ServiceName = serviceName;
            Status = (Process.GetProcessesByName(serviceName).Length > 0) ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
        }

        public string ServiceName
        {
            get;
            private set;
        }

        /// <summary>
        /// The status when the controller was made.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get;
            private set;
        }

        /// <summary>
        /// The services installed on this machine.
        /// </summary>
        public static ServiceController[] GetServices()
        {
            if (!Directory.Exists(InitScripts))
            {
                return new ServiceController[0];
            }

            return Directory.GetFiles(InitScripts).Select(o => new ServiceController(Path.GetFileName(o))).ToArray();
        }
    }
}
