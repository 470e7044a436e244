// Stand-in for the NAS device: the device's identity and the state its REST API works on.
using System;
using System.IO;

namespace NasDevice
{
    public class NasState
    {
        public NasState(string address, string storage, string modelName, string modelNumber)
        {
            Address = address;
            Storage = Path.GetFullPath(storage);
            Directory.CreateDirectory(Path.Combine(Storage, "Public"));
            ModelName = modelName ?? "WDMyCloudEX2";
            ModelNumber = modelNumber ?? "KC2A";
            // Identity derived from the address, so two stand-ins on two addresses differ.
            byte[] ip = System.Net.IPAddress.Parse(address).GetAddressBytes();
            SerialNumber = "WX" + BitConverter.ToString(ip).Replace("-", "");
            MacAddress = "00:90:a9:" + ip[1].ToString("x2") + ":" + ip[2].ToString("x2") + ":" + ip[3].ToString("x2");
            Udn = "uuid:" + new Guid(ip[0], (short)ip[1], (short)ip[2], 0, 0, 0, 0, 0, 0, 0, ip[3]);
        }

        public string Address { get; private set; }
        public string Storage { get; private set; }
        public string ModelName { get; set; }
        public string ModelNumber { get; set; }
        public string HostName { get; set; } = "NasStandIn";
        public string Manufacturer { get; set; } = "Western Digital Corporation";
        public string SerialNumber { get; private set; }
        public string MacAddress { get; private set; }
        public string Udn { get; private set; }
    }
}
