/*
 * Holds per-area update counters read from an update_counts object, with an internal root type
 * that matches the enclosing wrapper.
 */
using System.Runtime.Serialization;

namespace WDOrionAPI.Serializable
{
    /// <summary>
    /// Every counter is nullable, so a member absent from the payload stays null instead of reading
    /// as zero.
    /// </summary>
    [DataContract]
    public class UpdateCounts
    {
        [DataMember(Name = "WDSAFE_update_count")]
        public long? WDSafeCount { get; set; }

        [DataMember(Name = "alert_update_count")]
        public long? AlertCount { get; set; }

        [DataMember(Name = "data_volume_write_update_count")]
        public long? DataVolumeWriteCount { get; set; }

        [DataMember(Name = "firmware_update_update_count")]
        public long? FirmwareUpdateCount { get; set; }

        [DataMember(Name = "share_update_count")]
        public long? ShareCount { get; set; }

        [DataMember(Name = "system_state_update_count")]
        public long? SystemStateCount { get; set; }

        [DataMember(Name = "usb_update_count")]
        public long? UsbCount { get; set; }
    }

    /// <summary>
    /// Mirrors the outer object so the inner UpdateCounts can be reached through its update_counts
    /// member.
    /// </summary>
    [DataContract]
    internal class UpdateCountsRoot
    {
        [DataMember(Name = "update_counts")]
        public UpdateCounts UpdateCounts { get; set; }
    }
}
