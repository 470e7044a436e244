/*
 * Maps a port_test element that carries only the device id.
 */
using System;
using System.Runtime.Serialization;

namespace WDOrionAPI.Serializable
{
    [DataContract(Name = "port_test", Namespace = "")]
    public class PortTest
    {
        [DataMember(Name = "deviceid", Order = 1)]
        public string DeviceId { get; set; }
    }
}
