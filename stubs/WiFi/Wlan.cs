// Stand-in for the Windows native Wi-Fi API types (wlanapi), the ones WLAN.cs reads.
namespace WiFi.Wlan
{
    public enum WlanInterfaceState
    {
        Connected = 1
    }

    public enum WlanAvailableNetworkFlags
    {
        Connected = 1
    }

    public enum Dot11AuthAlgorithm
    {
        IEEE80211_Open = 1,
        IEEE80211_SharedKey = 2,
        WPA = 3,
        WPA_PSK = 4,
        RSNA = 6,
        RSNA_PSK = 7
    }

    public struct Dot11Ssid
    {
        public uint SSIDLength;
        public byte[] SSID;
    }

    public struct WlanAssociationAttributes
    {
        public Dot11Ssid dot11Ssid;
        /// <summary>
        /// Transmit and receive rates in kbit/s.
        /// </summary>
        public uint txRate;
        public uint rxRate;
    }

    public struct WlanConnectionAttributes
    {
        public WlanInterfaceState isState;
        public WlanAssociationAttributes wlanAssociationAttributes;
    }

    public struct WlanAvailableNetwork
    {
        public Dot11Ssid dot11Ssid;
        public bool securityEnabled;
        public Dot11AuthAlgorithm dot11DefaultAuthAlgorithm;
        /// <summary>
        /// Signal quality in percent.
        /// </summary>
        public uint wlanSignalQuality;
        public WlanAvailableNetworkFlags flags;
    }
}
