/*
 * Maps a RAID configuration reply onto five string members: stage, status, status description,
 * progress and elapsed time. Progress and elapsed time stay text, so any numeric use needs
 * parsing.
 */
using System;
using System.Runtime.Serialization;

namespace WDOrionAPI.Serializable
{
    [DataContract(Name = "raid_configuration", Namespace = "")]
    public class RaidConfiguration
    {
        [DataMember(Name = "stage", Order = 1)]
        public string Stage { get; set; }

        [DataMember(Name = "status", Order = 2)]
        public string Status { get; set; }

        [DataMember(Name = "status_desc", Order = 3)]
        public string StatusDescription { get; set; }

        [DataMember(Name = "progress", Order = 4)]
        public string Progress { get; set; }

        [DataMember(Name = "elapsed_time", Order = 5)]
        public string ElapsedTime { get; set; }
    }
}
