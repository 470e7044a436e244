/*
 * Declares data contracts for the RAID drives status reply: status and description strings, a
 * partition id, a list of busy drive locations and a list of drives. Each drive is described by
 * location, model, serial number, size, valid drive list, SMART status, RAID mode and
 * removability, all held as strings.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WDOrionAPI.Serializable
{
    [DataContract(Name = "raid_drives_status", Namespace = "")]
    public class RaidDrivesStatus
    {
        [DataMember(Name = "status", Order=1)]
        public string Status { get; set; }

        [DataMember(Name = "status_desc", Order=2)]
        public string StatusDescription { get; set; }

        [DataMember(Name = "busy_drive_location", Order=3)]
        public BusyDriveLocation BusyDriveLocation { get; set; }

        /// <summary>
        /// Because partition_uuid shares Order 1 with status, the serializer orders the two
        /// alphabetically, so it expects partition_uuid first.
        /// </summary>
        [DataMember(Name = "partition_uuid", Order=1)]
        public string PartitionUuid { get; set; }

        [DataMember(Name = "drives", Order=4)]
        public Drives Drives { get; set; }
    }

    /// <summary>
    /// Collection of plain strings, each read from a location element inside busy_drive_location.
    /// </summary>
    [CollectionDataContract(ItemName = "location", Name = "busy_drive_location", Namespace = "")]
    [KnownType(typeof(string []))]
    public class BusyDriveLocation : List<string>
    {
    }

    [DataContract(Name = "drive", Namespace = "")]
    public class Drive
    {
        [DataMember(Name = "location", Order = 1)]
        public string Location { get; set; }

        [DataMember(Name = "model", Order = 2)]
        public string Model { get; set; }

        [DataMember(Name = "serial_number", Order = 3)]
        public string SerialNumber { get; set; }

        /// <summary>
        /// Drive size is kept as text, not as a number.
        /// </summary>
        [DataMember(Name = "drive_size", Order = 4)]
        public string DriveSize { get; set; }

        [DataMember(Name = "valid_drive_list", Order = 5)]
        public string ValidDriveList { get; set; }

        [DataMember(Name = "smart_status", Order = 6)]
        public string SmartStatus { get; set; }

        [DataMember(Name = "raid_mode", Order = 7)]
        public string RaidMode { get; set; }

        [DataMember(Name = "removable", Order = 8)]
        public string Removable { get; set; }
    }

    /// <summary>
    /// Each drive element becomes one Drive, kept in the order received.
    /// </summary>
    [CollectionDataContract(ItemName = "drive", Name = "drives", Namespace = "")]
    [KnownType(typeof(Drive[]))]
    public class Drives : List<Drive>
    {

    }
}
