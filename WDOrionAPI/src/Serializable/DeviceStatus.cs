/*
 * Maps a device element that holds a single status string.
 */
using System;
using System.Runtime.Serialization;

namespace WDOrionAPI.Serializable
{
    [DataContract(Name = "device", Namespace = "")]
    public class DeviceStatus
    {
        [DataMember(Name = "status", Order = 1)]
	    public string Status { get; set; }
    }
}
