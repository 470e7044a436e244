/*
 * Holds what is known about one device found on the network. It is filled from the device element
 * of a fetched UPnP description document, from the UPnP device finder's object, or from a bare
 * USN. The two full constructors also take the host of the description document's URL as IP and
 * move the presentation URL onto that address with OnIPAddress. Devices are matched through the
 * shared IpAddressEqualityComparer: by IP address, falling back to UDN when either device lacks
 * one.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using UPNPLib;

namespace TalbeDex
{
    /// <summary>
    /// A device found on the network, with the fields of its UPnP description
    /// </summary>
    public class Device
    {
        public Device()
        {
        }

        /// <summary>
        /// A device known only by its USN (e.g. from ssdp:byebye): the UDN is the part before "::"
        /// </summary>
        public Device(string usn)
        {
            // For "uuid:1234::upnp:rootdevice" the UDN is "uuid:1234"; a USN without "::" is taken
            // whole as the UDN.
            int end = usn.IndexOf("::");
            UDN = (end >= 0) ? usn.Substring(0, end) : usn;
        }

        /// <summary>
        /// A device from the device element of its description document, fetched from address
        /// </summary>
        public Device(XmlElement device, XPathNavigator nav, string address)
        {
            // Each field is the trimmed text of the first child element of that name, or null when
            // the description lacks it.
            Type = Field(device, "deviceType");
            FriendlyName = Field(device, "friendlyName");
            Manufacturer = Field(device, "manufacturer");
            ManufacturerURL = Field(device, "manufacturerURL");
            ModelDescription = Field(device, "modelDescription");
            ModelName = Field(device, "modelName");
            ModelNumber = Field(device, "modelNumber");
            ModelURL = Field(device, "modelURL");
            SerialNumber = Field(device, "serialNumber");
            UDN = Field(device, "UDN");
            Upc = Field(device, "UPC");
            PresentationURL = Field(device, "presentationURL");
            DocumentURL = address;
            // IP comes from the address the document was fetched from, not from anything inside
            // the document.
            IP = new Uri(address).Host;
            PresentationURLUsingIPAddress = OnIPAddress(PresentationURL, IP);
            Services = new List<string>();
            // The path starts at the document root and ignores namespaces, so it collects the
            // service types of every device in the document, embedded ones included.
            foreach (XPathNavigator service in nav.Select("//*[local-name()='service']/*[local-name()='serviceType']"))
            {
                Services.Add(service.Value.Trim());
            }
        }

        /// <summary>
        /// A device reported by the UPnP device finder
        /// </summary>
        public Device(UPnPDevice found)
        {
            Type = found.Type;
            FriendlyName = found.FriendlyName;
            Manufacturer = found.ManufacturerName;
            ManufacturerURL = found.ManufacturerURL;
            ModelDescription = found.Description;
            ModelName = found.ModelName;
            ModelNumber = found.ModelNumber;
            ModelURL = found.ModelURL;
            SerialNumber = found.SerialNumber;
            UDN = found.UniqueDeviceName;
            Upc = found.UPC;
            PresentationURL = found.PresentationURL;
            // The document URL comes from the finder's device through its document access
            // interface, and IP is derived from it as for a fetched document. Services is left
            // null here.
            DocumentURL = ((IUPnPDeviceDocumentAccess)found).GetDocumentURL();
            IP = new Uri(DocumentURL).Host;
            PresentationURLUsingIPAddress = OnIPAddress(PresentationURL, IP);
        }

        public string IP { get; set; }
        public string UDN { get; set; }
        public string FriendlyName { get; set; }
        public string Manufacturer { get; set; }
        public string ManufacturerURL { get; set; }
        public string ModelDescription { get; set; }
        public string ModelName { get; set; }
        public string ModelNumber { get; set; }
        public string ModelURL { get; set; }
        public string SerialNumber { get; set; }
        public string Upc { get; set; }
        public string Type { get; set; }
        public string PresentationURL { get; set; }

        /// <summary>
        /// The presentation URL with the device's IP address as its host
        /// </summary>
        public string PresentationURLUsingIPAddress { get; set; }

        /// <summary>
        /// Where the description document was fetched
        /// </summary>
        public string DocumentURL { get; set; }
        public string MacAddress { get; set; }
        public string ShareURI { get; set; }

        /// <summary>
        /// Service types of the description document
        /// </summary>
        public List<string> Services { get; set; }
        public object Tag { get; set; }
        public bool RESTFailed { get; set; }
        public bool FoundByUPnP { get; set; }
        public bool FoundByHTTP { get; set; }
        public bool FoundByHNAP { get; set; }
        public bool FoundByARP { get; set; }
        public bool IsSelected { get; set; }
        public string DeviceImagePath_Selected { get; set; }
        public string DeviceImagePath_NotSelected { get; set; }
        public string DeviceImagePath_Pressed { get; set; }
        public string DeviceImagePath_Rollover { get; set; }

        public bool IsMediaServer
        {
            // Matches any version of the standard MediaServer type, ignoring case; a null Type is
            // not a media server.
            get { return Type != null && Type.StartsWith("urn:schemas-upnp-org:device:MediaServer:", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Same device when the IP addresses are equal; a device without an address matches by UDN
        /// </summary>
        public static IEqualityComparer<Device> IpAddressEqualityComparer
        {
            get { return _IpAddressEqualityComparer; }
        }

        /// <summary>
        /// A copy of the device, null for null
        /// </summary>
        public static Device Clone(Device device)
        {
            // MemberwiseClone is shallow, so the copy shares the Services list and the Tag object
            // with the original.
            return (device == null) ? null : (Device)device.MemberwiseClone();
        }

        private static readonly IEqualityComparer<Device> _IpAddressEqualityComparer = new IpAddressComparer();

        private static string Field(XmlElement device, string name)
        {
            XmlElement field = device[name];
            return (field == null) ? null : field.InnerText.Trim();
        }

        private static string OnIPAddress(string url, string ip)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                uri = new Uri(new Uri("http://" + ip + "/"), url ?? string.Empty);
            }
            return new UriBuilder(uri) { Host = ip }.Uri.ToString();
        }

        private class IpAddressComparer : IEqualityComparer<Device>
        {
            public bool Equals(Device x, Device y)
            {
                if (ReferenceEquals(x, y))
                {
                    return true;
                }
                if (x == null || y == null)
                {
                    return false;
                }
                // When either device has no IP the UDNs decide, compared ignoring case. Two
                // devices with no UDN are equal only when they are the same object.
                if (string.IsNullOrEmpty(x.IP) || string.IsNullOrEmpty(y.IP))
                {
                    return !string.IsNullOrEmpty(x.UDN) && string.Equals(x.UDN, y.UDN, StringComparison.OrdinalIgnoreCase);
                }
                // Addresses are compared as exact, case-sensitive strings.
                return x.IP == y.IP;
            }

            public int GetHashCode(Device device)
            {
                // Every device gets the same hash, so hash-based collections fall back to Equals
                // for every pair. A hash built from IP or UDN alone could separate devices that
                // Equals, through the UDN fallback, treats as one.
                return 0;
            }
        }
    }
}
