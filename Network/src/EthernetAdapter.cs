using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Text;

namespace Network
{
    public class EthernetAdapter
    {
        public string Description = "";
        public string Type = "";
        public string Name = "";
        public string MACAddress = "";
        public string OperationalStatus = "";
        public List<string> Versions = new List<string>();
        public List<string> IPAddresses = new List<string>();
        public List<string> SubnetMasks = new List<string>();
        public List<string> Gateways = new List<string>();
        public bool SupportsMulticast = false;
        public bool DHCPEnabled = false;
        public string DnsSuffix = "";

        /// <summary>
        /// True only when Type holds the exact Wireless80211 enum name set during discovery.
        /// </summary>
        public bool IsWireless
        {
            get
            {
                return string.Compare(this.Type, NetworkInterfaceType.Wireless80211.ToString()) == 0;
            }
        }

        /// <summary>
        /// WirelessName is never set, so it stays empty.
        /// </summary>
        public string WirelessName = "";
        public string WirelessSSID = "";
        public string WirelessXferRate = "";
        public bool WirelessConnected = false;
        public string WirelessSecurity = "";
        public string WirelessSignalStrength = "";


        /// <summary>
        /// Generates a string from a List of strings.
        /// </summary>
        /// <param name="propList">A string propery that is a List of strings.</param>
        /// <returns>String containing all the strings contatenated together with spaces between them.</returns>
        public string StringPropertyAsList(List<string> propList)
        {
            var propString = new StringBuilder();

            foreach (var prop in propList)
            {
                propString.Append(prop);
                propString.Append(" ");
            }

            return propString.ToString();
        }
    }
}
