/*
 * Defines data contracts for device information replies: storage usage, system information, system
 * state, owner configuration, firmware version and device details. Each class maps one root
 * element, with Order fixing its child sequence. StorageUsage stores its sizes as ulong, while
 * most other types keep every value, numeric ones included, as strings for the caller to parse.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace WDOrionAPI.Serializable
{
    #region Storage Usage

    /// <summary>
    /// The KnownType attribute registers ShareUsageEntries with the serializer alongside this
    /// contract.
    /// </summary>
    [DataContract(Name = "storage_usage", Namespace = "")]
    [KnownType(typeof(ShareUsageEntries))]
    public class StorageUsage
    {
        /// <summary>
        /// The sizes are unsigned 64-bit numbers, so a negative or non-numeric value in the reply
        /// fails deserialization.
        /// </summary>
        [DataMember(Name = "size", Order = 1)]
        public ulong Size { get; set; }

        [DataMember(Name = "usage", Order = 2)]
        public ulong Usage { get; set; }

        [DataMember(Name = "video", Order = 3)]
        public ulong Video { get; set; }

        [DataMember(Name = "photos", Order = 4)]
        public ulong Photos { get; set; }

        [DataMember(Name = "music", Order = 5)]
        public ulong Music { get; set; }

        [DataMember(Name = "other", Order = 6)]
        public ulong Other { get; set; }

        /// <summary>
        /// Per-share entries are read into a Collection of ShareUsageEntry.
        /// </summary>
        [DataMember(Name = "shares", Order = 7)]
        public Collection<ShareUsageEntry> Shares { get; set; }
    }
    #endregion Storage Usage

    #region System Information

    [DataContract(Name = "system_information", Namespace = "")]
    public class SystemInformation
    {
        [DataMember(Name = "manufacturer", Order = 1)]
        public string Manufacturer { get; set; }

        [DataMember(Name = "manufacturer_url", Order = 2)]
        public string ManufacturerUrl { get; set; }

        [DataMember(Name = "model_description", Order = 3)]
        public string ModelDescription { get; set; }

        [DataMember(Name = "model_name", Order = 4)]
        public string ModelName { get; set; }

        [DataMember(Name = "model_url", Order = 5)]
        public string ModelUrl { get; set; }

        [DataMember(Name = "model_number", Order = 6)]
        public string ModelNumber { get; set; }

        [DataMember(Name = "host_name", Order = 7)]
        public string HostName { get; set; }

        /// <summary>
        /// Capacity is kept as device text, unlike the numeric sizes in StorageUsage.
        /// </summary>
        [DataMember(Name = "capacity", Order = 8)]
        public string Capacity { get; set; }

        [DataMember(Name = "serial_number", Order = 9)]
        public string SerialNumber { get; set; }

        [DataMember(Name = "master_drive_serial_number", Order = 10)]
        public string MasterDriveSerialNumber { get; set; }

        [DataMember(Name = "mac_address", Order = 11)]
        public string MacAddress { get; set; }

        [DataMember(Name = "uuid", Order = 12)]
        public string Uuid { get; set; }

        [DataMember(Name = "wd2go_server", Order = 13)]
        public string WD2GoServer { get; set; }

        [DataMember(Name = "dlna_server", Order = 14)]
        public string DLNAServer { get; set; }
    }

    #endregion System Information

    #region System State

    [DataContract(Name = "system_state", Namespace = "")]
    public class SystemState
    {
        [DataMember(Name = "status", Order = 1)]
        public string Status { get; set; }

        /// <summary>
        /// Temperature, volume and free space all stay as strings.
        /// </summary>
        [DataMember(Name = "temperature", Order = 2)]
        public string Temperature { get; set; }

        [DataMember(Name = "smart", Order = 3)]
        public string Smart { get; set; }

        [DataMember(Name = "volume", Order = 4)]
        public string Volume { get; set; }

        [DataMember(Name = "free_space", Order = 5)]
        public string FreeSpace { get; set; }

        [DataMember(Name = "reported_status", Order = 6)]
        public string ReportedStatus { get; set; }
    }
    #endregion System State

    #region Owner Configuration

    [DataContract(Name = "owner_configuration", Namespace = "")]
    public class OwnerConfiguration
    {
        [DataMember(Name = "owner_name", Order = 1)]
        public string OwnerName { get; set; }

        [DataMember(Name = "fullname", Order = 2)]
        public string FullName { get; set; }

        /// <summary>
        /// The empty-password indicator is device text rather than a bool.
        /// </summary>
        [DataMember(Name = "empty_passwd", Order = 3)]
        public string EmptyPassword { get; set; }
    }
    #endregion Owner Configuration

    #region Firmware Version

    /// <summary>
    /// The root element here is version, with firmware as its only child.
    /// </summary>
    [DataContract(Name = "version", Namespace = "")]
    public class FWVersion
    {
        [DataMember(Name = "firmware", Order = 1)]
        public string Firmware { get; set; }
    }
    #endregion Firmware Version

    #region Device Info

    /// <summary>
    /// Uses the same root name, device, as DeviceStatus; the type the caller requests decides which
    /// fields are read.
    /// </summary>
    [DataContract(Name = "device", Namespace = "")]
    public class DeviceInfo
    {
        [DataMember(Name = "device_id", Order = 1)]
        public string DeviceID { get; set; }

        [DataMember(Name = "device_type", Order = 2)]
        public string DeviceType { get; set; }

        [DataMember(Name = "communication_status", Order = 3)]
        public string CommunicationStatus { get; set; }

        [DataMember(Name = "remote_access", Order = 4)]
        public string RemoteAccess { get; set; }

        [DataMember(Name = "local_ip", Order = 5)]
        public string LocalIP { get; set; }

        [DataMember(Name = "default_ports_only", Order = 6)]
        public string DefaultPortsOnly { get; set; }

        [DataMember(Name = "manual_port_forward", Order = 7)]
        public string ManualPortForward { get; set; }

        /// <summary>
        /// Port values are strings here, whereas DeviceUserDevice reads its ports as uint.
        /// </summary>
        [DataMember(Name = "manual_external_http_port", Order = 8)]
        public string ManualExternalHttpPort { get; set; }

        [DataMember(Name = "manual_external_https_port", Order = 9)]
        public string ManualExternalHttpsPort { get; set; }

        [DataMember(Name = "internal_port", Order = 10)]
        public string InternalPort { get; set; }

        [DataMember(Name = "internal_ssl_port", Order = 11)]
        public string InternalSSLPort { get; set; }
    }
    #endregion Device Info

}
