// Stand-in for the Windows UPnP device finder (UPNPLib COM): searches with its own SSDP M-SEARCH
// and fetches the description document of each device that answers.
namespace UPNPLib
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Http;
    using System.Net.Sockets;
    using System.Text;
    using System.Xml;

    public class UPnPDeviceFinder
    {
        /// <summary>
        /// Blocking search: the devices of the given type (or the root devices for upnp:rootdevice)
        /// that answer within the search time
        /// </summary>
        public IEnumerable<UPnPDevice> FindByType(string type, int flags)
        {
            List<string> locations = new List<string>();
            using (Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                sock.ReceiveTimeout = 3000;
                byte[] request = Encoding.ASCII.GetBytes("M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nST: " + type + "\r\nMX: 2\r\n\r\n");
                sock.SendTo(request, new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900));
                byte[] buffer = new byte[4096];
                try
                {
                    while (true)
                    {
                        int count = sock.Receive(buffer);
                        foreach (string line in Encoding.ASCII.GetString(buffer, 0, count).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            if (line.StartsWith("LOCATION:", StringComparison.OrdinalIgnoreCase) && !locations.Contains(line.Substring(9).Trim()))
                            {
                                locations.Add(line.Substring(9).Trim());
                            }
                        }
                    }
                }
                catch (SocketException)
                {
                }
            }

            List<UPnPDevice> devices = new List<UPnPDevice>();
            using (HttpClient http = new HttpClient())
            {
                foreach (string location in locations)
                {
                    try
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(http.GetStringAsync(location).Result);
                        foreach (XmlElement device in doc.GetElementsByTagName("device"))
                        {
                            if (type == "upnp:rootdevice" ? device.ParentNode == doc.DocumentElement : device["deviceType"]?.InnerText.Trim() == type)
                            {
                                devices.Add(new UPnPDevice(device, location));
                                break;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return devices;
        }
    }
}
