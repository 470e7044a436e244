/*
 * Pairs a service name with a ServiceController that may be null, where null means the service is
 * not installed on this machine. Status, IsInstalled and IsRunning all derive from that one
 * reference. The AsString family pads each part to a fixed width so that rows line up in a table.
 */
using System.ServiceProcess;
using System.Text;

namespace Network
{
    /// <summary>
    /// This class allows us to store
    /// </summary>
    public class NetworkService
    {
        public NetworkService(string name, ServiceController serviceController = null)
        {
            this.Name = name;
            this.ServiceController = serviceController;
        }

        public string Name
        {
            get;
            private set;
        }

        public string Status
        {
            get
            {
                // Gives one of three states; an installed service in any state other than Running,
                // such as paused or starting, shows "Stopped".
                return (this.IsInstalled)
                        ? ((this.IsRunning) ? "Running" : "Stopped")
                        : "Not Installed";
            }
        }

        public bool IsInstalled
        {
            get
            {
                return (this.ServiceController != null);
            }
        }

        public bool IsRunning
        {
            get
            {
                // The short-circuit stops the controller from being read when it is null.
                return (this.IsInstalled) && (this.ServiceController.Status == ServiceControllerStatus.Running);
            }
        }

        /// <summary>
        /// The ServiceController for the specified service name.  If it doesn't particularly exist on this 
        /// machine, then the value is null.
        /// </summary>
        public ServiceController ServiceController
        {
            get;
            set;
        }

        public string AsString
        {
            get
            {
                var sb = new StringBuilder();
                // The result is a 20-character name column and two 15-character columns separated
                // by spaces; a longer name is not cut and pushes the later columns right.
                sb.AppendFormat("{0} {1} {2}", this.NameAsString, this.IsInstalledAsString, this.IsRunningAsString);
                return sb.ToString();
            }
        }

        public string NameAsString
        {
            get
            {
                return string.Format("{0,-20}", this.Name);
            }
        }

        public string IsInstalledAsString
        {
            get
            {
                return string.Format("{0,-15}", (this.IsInstalled) ? "Installed" : "Not Installed");
            }
        }

        public string IsRunningAsString
        {
            get
            {
                // A service that is not installed yields 15 spaces, so the column still holds its
                // width.
                return string.Format("{0,-15}", (this.IsInstalled) ? ((this.IsRunning) ? "Running" : "Not Running") : "");
            }
        }
    }
}
