/*
 * Builds an EthernetAdapter for every Ethernet or Wi-Fi interface the OS reports, copying its
 * identity, unicast addresses with masks, gateways, IP versions and DNS suffix. For Wi-Fi
 * interfaces it also passes the interface Id and formatted MAC to WLAN.GetWlanProperties and
 * copies the wireless details it returns. The file also has string helpers that classify an
 * address as IPv4 or IPv6 and compare two addresses by their first three bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace Network
{
    public class NetworkInterfaces
    {
        public static List<EthernetAdapter> GetEthernetAdaptors()
        {
            var adapters = new List<EthernetAdapter>();

            NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

            foreach (NetworkInterface netInterface in networkInterfaces)
            {
                // Interfaces of any other type, such as loopback or tunnel, produce no adapter.
                if ((netInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet) ||
                    (netInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211))
                {
                    var adapter = new EthernetAdapter();

                    adapter.Description = netInterface.Description;
                    adapter.Type = netInterface.NetworkInterfaceType.ToString();
                    // Name holds the interface Id, and the wireless lookup below sends this same
                    // value to WLAN as its GUID.
                    adapter.Name = netInterface.Id;
                    // FormatMACAddress reads exactly bytes 0 to 5, so the physical address must
                    // have at least six bytes.
                    adapter.MACAddress = WLAN.FormatMACAddress(netInterface.GetPhysicalAddress().GetAddressBytes());
                    adapter.OperationalStatus = netInterface.OperationalStatus.ToString();

                    IPInterfaceProperties ipProps = netInterface.GetIPProperties();

                    // DHCP is judged by whether any DHCP server address is listed, not by a
                    // separate flag.
                    adapter.DHCPEnabled = ipProps.DhcpServerAddresses.Count() > 0;

                    if (netInterface.Supports(NetworkInterfaceComponent.IPv4))
                    {
                        // All unicast addresses are listed, IPv6 ones included, and each adds one
                        // mask entry, so IPAddresses[i] and SubnetMasks[i] belong together.
                        foreach (UnicastIPAddressInformation addr in ipProps.UnicastAddresses)
                        {
                            adapter.IPAddresses.Add(addr.Address.ToString());
                            adapter.SubnetMasks.Add(addr.IPv4Mask.ToString());
                        }
                    }

                    // Gateways are collected whether or not the IPv4 check above passed.
                    foreach (GatewayIPAddressInformation gwaddr in ipProps.GatewayAddresses)
                    {
                        adapter.Gateways.Add(gwaddr.Address.ToString());
                    }

                    if (netInterface.Supports(NetworkInterfaceComponent.IPv4))
                    {
                        adapter.Versions.Add("IPv4");
                    }

                    if (netInterface.Supports(NetworkInterfaceComponent.IPv6))
                    {
                        adapter.Versions.Add("IPv6");
                    }

                    adapter.SupportsMulticast = netInterface.SupportsMulticast;
                    adapter.DnsSuffix = ipProps.DnsSuffix;


                    if (netInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                    {
                        // GetWlanProperties returns an object even when its lookup fails; the
                        // fields it could not fill are then null or false, and they replace the
                        // empty-string defaults below.
                        var wirelessProps = WLAN.GetWlanProperties(adapter.Name, adapter.MACAddress);

                        if (wirelessProps != null)
                        {
                            adapter.WirelessSSID = wirelessProps.SSID;
                            adapter.WirelessXferRate = wirelessProps.XferRate;
                            adapter.WirelessConnected = wirelessProps.Connected;
                            adapter.WirelessSecurity = wirelessProps.Security;
                            adapter.WirelessSignalStrength = wirelessProps.SignalStrength;
                        }
                    }

                    adapters.Add(adapter);
                }
            }

            return adapters;
        }

        /// <summary>
        /// Prints each adapter's fields to the console, and the wireless block only for Wi-Fi
        /// adapters.
        /// </summary>
        private static void Test()
        {
            var adapters = NetworkInterfaces.GetEthernetAdaptors();

            foreach (EthernetAdapter adapter in adapters)
            {
                Console.WriteLine(adapter.Description);
                Console.WriteLine("   Type:               " + adapter.Type);
                Console.WriteLine("   Name:               " + adapter.Name);
                Console.WriteLine("   MAC Address:        " + adapter.MACAddress);
                Console.WriteLine("   Operational Status: " + adapter.OperationalStatus);
                Console.WriteLine("   Supports Multicast: " + (adapter.SupportsMulticast ? "Yes" : "No"));
                Console.WriteLine("   Dns Suffix:         " + (adapter.DnsSuffix));
                Console.WriteLine("   DHCP Enabled:       " + adapter.DHCPEnabled);
                Console.WriteLine("   IP Addresses:       " + adapter.StringPropertyAsList(adapter.IPAddresses));
                Console.WriteLine("   Subnet Masks:       " + adapter.StringPropertyAsList(adapter.SubnetMasks));
                Console.WriteLine("   Gateways:           " + adapter.StringPropertyAsList(adapter.Gateways));

                if (adapter.IsWireless)
                {
                    Console.WriteLine("   Wireless Name:            " + adapter.WirelessName);
                    Console.WriteLine("   Wireless SSID:            " + adapter.WirelessSSID);
                    Console.WriteLine("   Wireless XferRate:        " + adapter.WirelessXferRate);
                    Console.WriteLine("   Wireless Connected:       " + (adapter.WirelessConnected ? "Connected" : "Not Connected"));
                    Console.WriteLine("   Wireless Security:        " + adapter.WirelessSecurity);
                    Console.WriteLine("   Wireless Signal Strength: " + adapter.WirelessSignalStrength);
                }

                Console.WriteLine();
            }
        }

        /// <summary>
        /// Tests if the specified IP address is an IPv4 address.
        /// </summary>
        /// <param name="ipAddress">The IP address to test.</param>
        /// <returns>True if it is an IPv4 address, false otherwise.</returns>
        public static bool IsIPv4(string ipAddress)
        {
            return !IsIPv6(ipAddress);
        }

        /// <summary>
        /// Tests if the specified IP address is an IPv6 address.
        /// </summary>
        /// <param name="ipAddress">The IP address to test.</param>
        /// <returns>True if it is an IPv6 address, false otherwise.</returns>
        public static bool IsIPv6(string ipAddress)
        {
            // A colon or a missing dot means IPv6: "fe80::1" and "localhost" give true, while
            // "host.local" gives false.
            return ipAddress.Contains(':') || !ipAddress.Contains('.');
        }

        /// <summary>
        /// Tests to see if the 2 IP addresses are on the same subnet
        /// </summary>
        /// <returns>True if they are on the same subnet, false otherwise.</returns>
        public static bool OnSameSubnet(string ipAddress1, string ipAddress2)
        {
            var samesubnet = false;

            IPAddress ip1, ip2;

            // If either string fails to parse, the result stays false.
            if (IPAddress.TryParse(ipAddress1, out ip1) && IPAddress.TryParse(ipAddress2, out ip2))
            {
                byte[] b1 = ip1.GetAddressBytes();
                byte[] b2 = ip2.GetAddressBytes();

                samesubnet = (b1[0] == b2[0]) && (b1[1] == b2[1]) && (b1[2] == b2[2]);
            }

            return samesubnet;
        }
    }
}
