/*
 * Maps the time_zones list that GetTimeZones returns, with each time_zone item reduced to a name
 * and a description.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WDOrionAPI.Serializable
{
    [CollectionDataContract(Name = "time_zones", Namespace = "", ItemName = "time_zone")]
    [KnownType(typeof(TimeZone[]))]
    public class TimeZones : List<TimeZone>
    {
    }

    /// <summary>
    /// Inside this namespace the name TimeZone refers to this class rather than System.TimeZone.
    /// </summary>
    [DataContract(Name = "time_zone", Namespace = "")]
    public class TimeZone
    {
        [DataMember(Name = "name", Order = 1)]
        public string Name { get; set; }

        [DataMember(Name = "description", Order = 2)]
        public string Description { get; set; }
    }
}
