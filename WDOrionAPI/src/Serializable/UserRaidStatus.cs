/*
 * Maps the user RAID status reply, with Stage bound to raid_status and Status bound to
 * raid_rebuilding_progress, both as strings.
 */
using System;
using System.Runtime.Serialization;

namespace WDOrionAPI.Serializable
{
    [DataContract(Name = "user_raid_status", Namespace = "")]
    public class UserRaidStatus
    {
        [DataMember(Name = "raid_status", Order = 1)]
        public string Stage { get; set; }

        [DataMember(Name = "raid_rebuilding_progress", Order = 2)]
        public string Status { get; set; }
    }
}
