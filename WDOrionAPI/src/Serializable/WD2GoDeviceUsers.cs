/*
 * Internal list of WD2GoDeviceUser items, read or written as a device_users element of device_user
 * entries.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WDOrionAPI.Serializable
{
    [CollectionDataContract(Name = "device_users", Namespace = "", ItemName = "device_user"), KnownType(typeof(WD2GoDeviceUser[]))]
    internal class WD2GoDeviceUsers : List<WD2GoDeviceUser>
    {
    }
}
