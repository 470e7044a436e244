// Stand-in for the Windows native Wi-Fi client (wlanapi): there is no wireless hardware here, so
// the interfaces, their current connection and the networks they see are what callers register.
using System;
using System.Collections.Generic;
using WiFi.Wlan;

namespace WiFi
{
    /// <summary>
    /// The client of the wireless service; sees every interface registered on the machine.
    /// </summary>
    public class WlanClient
    {
        private static readonly List<WlanInterface> _Registered = new List<WlanInterface>();

        /// <summary>
        /// Registers a wireless interface, as if its hardware had been plugged in.
        /// </summary>
        public static void Register(WlanInterface wlanInterface)
        {
            lock (_Registered)
            {
                _Registered.Add(wlanInterface);
            }
        }

        /// <summary>
        /// The wireless interfaces of this machine.
        /// </summary>
        public WlanInterface[] Interfaces
        {
            get
            {
                lock (_Registered)
                {
                    return _Registered.ToArray();
                }
            }
        }

        /// <summary>
        /// The interface with the given GUID (compared ignoring case), or null when there is none.
        /// </summary>
        public WlanInterface Interface(string guid)
        {
            return Array.Find(Interfaces, o => string.Compare(o.Guid, guid, true) == 0);
        }

        /// <summary>
        /// A wireless interface: its current connection and the networks in its range.
        /// </summary>
        public class WlanInterface
        {
            public WlanInterface(string guid, WlanConnectionAttributes currentConnection, params WlanAvailableNetwork[] networks)
            {
                Guid = guid;
                CurrentConnection = currentConnection;
                _Networks = networks;
            }

            private readonly WlanAvailableNetwork[] _Networks;

            public string Guid
            {
                get;
                private set;
            }

            public WlanConnectionAttributes CurrentConnection
            {
                get;
                private set;
            }

            /// <summary>
            /// The networks in range; the flags choose extra profiles, which this stand-in has none of.
            /// </summary>
            public WlanAvailableNetwork[] GetAvailableNetworkList(int flags)
            {
                return (WlanAvailableNetwork[])_Networks.Clone();
            }
        }
    }
}
