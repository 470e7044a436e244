/*
 * Maps the date_time_configuration XML element; Order fixes the element sequence. OrionMBL reads
 * this type from the device and sends the same fields back as form pairs.
 */
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace WDOrionAPI.Serializable
{
    [DataContract(Name = "date_time_configuration", Namespace = "")]
    public class DateTimeConfiguration
    {
        [DataMember(Name = "datetime", Order = 1)]
        public string DateTime { get; set; }

        /// <summary>
        /// Holds "on"/"off" as sent by the device, or RESULT_STATUS_TRUE/"false" after OrionMBL
        /// normalises it.
        /// </summary>
        [DataMember(Name = "ntpservice", Order = 2)]
        public string NtpService { get; set; }

        [DataMember(Name = "ntpsrv0", Order = 3)]
        public string NtpServer0 { get; set; }

        [DataMember(Name = "ntpsrv1", Order = 4)]
        public string NtpServer1 { get; set; }

        [DataMember(Name = "ntpsrv_user", Order = 5)]
        public string NtpServerUser { get; set; }

        [DataMember(Name = "time_zone_name", Order = 6)]
        public string TimeZoneName { get; set; }
    }
}
