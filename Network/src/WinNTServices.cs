using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;

namespace Network
{
    public class WinNTServices
    {
        /// <summary>
        /// Gets a list of the services that we want to check installation and running status on.
        /// </summary>
        /// <param name="myServiceNames">The names of the services we are interested in.</param>
        /// <returns>The list of NetworkService objects we are interested in.</returns>
        public static List<NetworkService> GetInterestedServices(List<string> myServiceNames)
        {
            // Get the list of ServiceControllers that are installed and save ther servicenames into a dictionary.
            // It doesn't matter if they are started or not, just that they are installed on the machine.
            var installedServiceControllers = ServiceController.GetServices().ToDictionary(o => o.ServiceName);

            // Create a list of NetworkServices from my list of services.
            var serviceList = new List<NetworkService>();

            // Seed the list with services and default data.
            foreach (string serviceName in myServiceNames)
            {
                serviceList.Add(new NetworkService(serviceName));
            }

            // Update the NetworkService ServiceController property if we find the service as installed
            foreach (NetworkService ns in serviceList)
            {
                // FirstOrDefault on a dictionary returns a default pair when nothing matches,
                // whose Value is null.
                ns.ServiceController = installedServiceControllers.FirstOrDefault(o => string.Compare(ns.Name, o.Value.ServiceName, true) == 0).Value;
            }

            return serviceList;
        }
    }
}
