// Stand-in for the NAS device: its SSDP side (M-SEARCH answers, NOTIFY alive/byebye) and the UPnP
// description document. Runs only when the stand-in is started with --ssdp.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace NasDevice
{
    public class Ssdp
    {
        private static readonly IPEndPoint Group = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);

        // Device types of the models the discovery knows; other models announce a generic NAS type.
        private static readonly Dictionary<string, string> DeviceTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "MyBookLive", "urn:schemas-upnp-org:device:WdNAS:1" },
            { "MyBookLiveDuo", "urn:schemas-upnp-org:device:WdNAS-AP2NC:1" },
            { "WDMyCloud", "urn:schemas-wd-com:device:WdNAS-DEV_0064:1" },
            { "WDMyCloudEX2", "urn:schemas-wd-com:device:WdNAS-DEV_0092:1" },
            { "WDMyCloudEX4", "urn:schemas-wd-com:device:WdNAS-DEV_0083:1" },
            { "WDMyCloudMirror", "urn:schemas-wd-com:device:WdNAS-DEV_0094:1" },
        };

        private readonly NasState _State;
        private readonly Socket _Listener;
        private readonly Socket _Sender;

        /// <summary>
        /// Opens the sockets at once, so an M-SEARCH that comes as soon as HTTP answers is kept
        /// </summary>
        public Ssdp(NasState state)
        {
            _State = state;
            _Sender = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            _Sender.Bind(new IPEndPoint(IPAddress.Parse(_State.Address), 0));
            _Sender.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, IPAddress.Parse(_State.Address).GetAddressBytes());
            _Listener = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            _Listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _Listener.Bind(new IPEndPoint(IPAddress.Any, 1900));
            _Listener.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(Group.Address, IPAddress.Parse(_State.Address)));
        }

        private string DeviceType
        {
            get
            {
                string type;
                return DeviceTypes.TryGetValue(_State.ModelName, out type) ? type : "urn:schemas-wd-com:device:WdNAS:1";
            }
        }

        private string Location
        {
            get { return "http://" + _State.Address + "/upnp/description.xml"; }
        }

        public void Map(WebApplication app)
        {
            app.MapGet("/upnp/description.xml", () =>
            {
                XNamespace ns = "urn:schemas-upnp-org:device-1-0";
                XDocument doc = new XDocument(new XElement(ns + "root",
                    new XElement(ns + "specVersion", new XElement(ns + "major", "1"), new XElement(ns + "minor", "0")),
                    new XElement(ns + "device",
                        new XElement(ns + "deviceType", DeviceType),
                        new XElement(ns + "friendlyName", _State.HostName),
                        new XElement(ns + "manufacturer", _State.Manufacturer),
                        new XElement(ns + "modelName", _State.ModelName),
                        new XElement(ns + "modelNumber", _State.ModelNumber),
                        new XElement(ns + "serialNumber", _State.SerialNumber),
                        new XElement(ns + "UDN", _State.Udn),
                        new XElement(ns + "presentationURL", "http://" + _State.HostName + "/"))));
                return Results.Content(doc.Declaration + doc.ToString(), "text/xml");
            });
        }

        public void Start()
        {
            new Thread(Listen) { IsBackground = true }.Start();
            Notify("ssdp:alive");
        }

        public void Stop()
        {
            Notify("ssdp:byebye");
            _Listener.Close();
            _Sender.Close();
        }

        /// <summary>
        /// The notification types this device announces and answers: root device, its UDN, its type
        /// </summary>
        private string[] Targets()
        {
            return new[] { "upnp:rootdevice", _State.Udn, DeviceType };
        }

        private string Usn(string target)
        {
            return target == _State.Udn ? _State.Udn : _State.Udn + "::" + target;
        }

        private void Notify(string nts)
        {
            foreach (string nt in Targets())
            {
                string message = "NOTIFY * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\n" +
                    (nts == "ssdp:alive" ? "CACHE-CONTROL: max-age=1800\r\nLOCATION: " + Location + "\r\nSERVER: Linux UPnP/1.0 NasDevice/1.0\r\n" : "") +
                    "NT: " + nt + "\r\nNTS: " + nts + "\r\nUSN: " + Usn(nt) + "\r\n\r\n";
                _Sender.SendTo(Encoding.ASCII.GetBytes(message), Group);
            }
        }

        private void Listen()
        {
            byte[] buffer = new byte[4096];
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                while (true)
                {
                    int count = _Listener.ReceiveFrom(buffer, ref from);
                    string[] lines = Encoding.ASCII.GetString(buffer, 0, count).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    if (lines.Length == 0 || !lines[0].StartsWith("M-SEARCH *", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    string st = Array.Find(lines, l => l.StartsWith("ST:", StringComparison.OrdinalIgnoreCase));
                    st = (st == null) ? string.Empty : st.Substring(3).Trim();
                    foreach (string target in Targets())
                    {
                        if (st == "ssdp:all" || st == target)
                        {
                            string message = "HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nEXT:\r\nST: " + target + "\r\nLOCATION: " + Location +
                                "\r\nSERVER: Linux UPnP/1.0 NasDevice/1.0\r\nUSN: " + Usn(target) + "\r\n\r\n";
                            _Sender.SendTo(Encoding.ASCII.GetBytes(message), from);
                        }
                    }
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SocketException)
            {
            }
        }
    }
}
