/*
 * Collects the state of a wireless interface through WiFi.WlanClient: the SSID and rates of the
 * current connection, whether it is connected, and the security and signal that the first matching
 * available network reports. The static helpers here also format MAC addresses, SSIDs,
 * authentication algorithms and signal levels for display, and NetworkInterfaces uses
 * FormatMACAddress as well.
 */
using System;
using System.Text;
using WiFi.Wlan;

namespace Network
{
    /// <summary>
    /// Message contains information about the wlan connection such as SSID, signal strength, etc.
    /// </summary>
    public class WLAN
    {
        /// <summary>
        /// GetWlanProperties fills every property here except WirelessName.
        /// </summary>
        public class Properties
        {
            public Properties(string guid, string macAddress)
            {
                GUID = guid;
                MacAddress = macAddress;
            }

            public string GUID
            {
                get;
                set;
            }

            public string MacAddress
            {
                get;
                set;
            }

            public string WirelessName
            {
                get;
                set;
            }

            public string SSID
            {
                get;
                set;
            }

            public string XferRate
            {
                get;
                set;
            }

            public bool Connected
            {
                get;
                set;
            }

            public string Security
            {
                get;
                set;
            }

            public string SignalStrength
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Every exception is swallowed, so a failed lookup still returns an object whose GUID and
        /// MAC are set and whose other fields keep their defaults.
        /// </summary>
        public static WLAN.Properties GetWlanProperties(string guid, string macAddress)
        {
            var wlanProperties = new WLAN.Properties(guid, macAddress);

            try
            {
                WiFi.WlanClient client = new WiFi.WlanClient();

                WiFi.WlanClient.WlanInterface wLanInterface = client.Interface(guid);

                if (wLanInterface != null)
                {
                    WlanConnectionAttributes currConnection = wLanInterface.CurrentConnection;

                    // The SSID is the associated network's, as the available networks below report it.
                    wlanProperties.SSID = FormatSSID(currConnection.wlanAssociationAttributes.dot11Ssid);

                    // Each rate is divided by 1000 with integer division, so a tx of 54000 and an
                    // rx of 24000 give "54/24", and fractions are dropped.
                    wlanProperties.XferRate = (currConnection.wlanAssociationAttributes.txRate / 1000).ToString() + "/" + 
                        (currConnection.wlanAssociationAttributes.rxRate / 1000).ToString();  // MBit/sec

                    wlanProperties.Connected = (wLanInterface.CurrentConnection.isState == WlanInterfaceState.Connected);

                    var networks = wLanInterface.GetAvailableNetworkList(0);
                    
                    foreach (var network in networks)
                    {
                        var networkSSID = FormatSSID(network.dot11Ssid);

                        // The first available network whose SSID matches, ignoring case, supplies
                        // security and signal.
                        if (string.Compare(wlanProperties.SSID, networkSSID, true) == 0)
                        {
                            // When security is off, the result is "Open" whatever algorithm is
                            // named.
                            wlanProperties.Security = (network.securityEnabled) ? GetStringForSecurity(network.dot11DefaultAuthAlgorithm) : "Open";
                            // A quality of 80 gives "80% (-60dbm)".
                            wlanProperties.SignalStrength = network.wlanSignalQuality.ToString() + "% (" + PercentageToDBM((int)network.wlanSignalQuality) + ")";
                            break;
                        }
                    }
                }
            }
            catch {}

            return wlanProperties;
        }

        private static string DumpNetworkDetails(WlanAvailableNetwork network)
        {
            var sb = new StringBuilder();

            // The nine spaces keep rows without the Connected flag aligned with rows that have it.
            sb.Append((network.flags == WlanAvailableNetworkFlags.Connected) ? "Connected" : "         ");
            sb.Append("  [" + FormatSSID(network.dot11Ssid) + "]");
            sb.Append((network.securityEnabled) ? "  " + GetStringForSecurity(network.dot11DefaultAuthAlgorithm) : "  Open");
            sb.Append("  " + network.wlanSignalQuality.ToString() + "%" + " (" + PercentageToDBM((int) network.wlanSignalQuality) + ")");

            return sb.ToString();
        }

        public static string FormatMACAddress(byte[] addressBytes)
        {
            // Prints bytes 0 to 5 as lowercase hex with colons, unlike Arp's uppercase form, so
            // the same MAC can come out in two cases.
            return String.Format("{0,2:x2}:{1,2:x2}:{2,2:x2}:{3,2:x2}:{4,2:x2}:{5,2:x2}",
                addressBytes[0], addressBytes[1], addressBytes[2], addressBytes[3], addressBytes[4], addressBytes[5]);
        }

        private static string FormatSSID(Dot11Ssid ssid)
        {
            // Only the first SSIDLength bytes are decoded, and ASCII turns any byte above 127 into
            // '?'.
            return Encoding.ASCII.GetString(ssid.SSID, 0, (int)ssid.SSIDLength);
        }

        private static string GetStringForSecurity(Dot11AuthAlgorithm security)
        {
            // Algorithms that no case covers come out as "(unknown)".
            switch (security)
            {
                case Dot11AuthAlgorithm.IEEE80211_Open:
                    return "Open";

                case Dot11AuthAlgorithm.IEEE80211_SharedKey:
                    return "WEP";

                case Dot11AuthAlgorithm.WPA:
                    return "WPA";

                case Dot11AuthAlgorithm.WPA_PSK:
                    return "WPA PSK";

                case Dot11AuthAlgorithm.RSNA:
                    return "WPA2";

                case Dot11AuthAlgorithm.RSNA_PSK:
                    return "WPA2 PSK";

                default:
                    return "(unknown)";
            }
        }

        private static string PercentageToDBM(int percentage)
        {
            // The mapping is linear with integer division: 0% gives -100dbm, 75% gives -63dbm and
            // 100% gives -50dbm.
            return ((percentage / 2) - 100).ToString() + "dbm";
        }
    }
}
