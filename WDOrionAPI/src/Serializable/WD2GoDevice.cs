/*
 * Describes a remote-access device: its name, serial number, domain parts, public and local ports
 * and address, connection and type. It is serialized as a device element without a namespace.
 */
using System.Runtime.Serialization;

namespace WDOrionAPI.Serializable
{
    /// <summary>
    /// Members carry Order 1 to 12, so the element sequence is fixed. Reordering them changes what
    /// the serializer writes and accepts.
    /// </summary>
    [DataContract(Name = "device", Namespace = "")]
    public class WD2GoDevice
    {
        [DataMember(Name = "name", Order = 1)]
        public string FriendlyName { get; set; }

        [DataMember(Name = "serial_no", Order = 2)]
        public string SerialNumber { get; set; }

        [DataMember(Name = "user_sub_domain", Order = 3)]
        public string UserSubDomain { get; set; }

        [DataMember(Name = "server_domain", Order = 4)]
        public string ServerDomain { get; set; }

        /// <summary>
        /// Ports are plain int, so a missing element leaves 0 rather than null.
        /// </summary>
        [DataMember(Name = "http_port", Order = 5)]
        public int HttpPort { get; set; }

        [DataMember(Name = "https_port", Order = 6)]
        public int HttpsPort { get; set; }

        [DataMember(Name = "local_ip", Order = 7)]
        public string LocalIp { get; set; }

        [DataMember(Name = "connection", Order = 8)]
        public string Connection { get; set; }

        [DataMember(Name = "type", Order = 9)]
        public string Type { get; set; }

        [DataMember(Name = "type_name", Order = 10)]
        public string TypeName { get; set; }

        /// <summary>
        /// These local ports go with LocalIp and are separate from HttpPort and HttpsPort above.
        /// </summary>
        [DataMember(Name = "local_http_port", Order = 11)]
        public int LocalHttpPort { get; set; }

        [DataMember(Name = "local_https_port", Order = 12)]
        public int LocalHttpsPort { get; set; }
    }
}
