// Stand-in for the Windows UPnP device object (UPNPLib COM): the fields of one device element of
// a description document and the URL that document came from.
namespace UPNPLib
{
    using System.Xml;

    public class UPnPDevice : IUPnPDeviceDocumentAccess
    {
        private readonly string _DocumentURL;

        public UPnPDevice(XmlElement device, string documentURL)
        {
            _DocumentURL = documentURL;
            Type = Field(device, "deviceType");
            UniqueDeviceName = Field(device, "UDN");
            FriendlyName = Field(device, "friendlyName");
            ManufacturerName = Field(device, "manufacturer");
            ManufacturerURL = Field(device, "manufacturerURL");
            Description = Field(device, "modelDescription");
            ModelName = Field(device, "modelName");
            ModelNumber = Field(device, "modelNumber");
            ModelURL = Field(device, "modelURL");
            SerialNumber = Field(device, "serialNumber");
            UPC = Field(device, "UPC");
            PresentationURL = Field(device, "presentationURL");
        }

        public string Type { get; private set; }
        public string UniqueDeviceName { get; private set; }
        public string FriendlyName { get; private set; }
        public string ManufacturerName { get; private set; }
        public string ManufacturerURL { get; private set; }
        public string Description { get; private set; }
        public string ModelName { get; private set; }
        public string ModelNumber { get; private set; }
        public string ModelURL { get; private set; }
        public string SerialNumber { get; private set; }
        public string UPC { get; private set; }
        public string PresentationURL { get; private set; }

        public string GetDocumentURL()
        {
            return _DocumentURL;
        }

        private static string Field(XmlElement device, string name)
        {
            XmlElement field = device[name];
            return (field == null) ? null : field.InnerText.Trim();
        }
    }
}
