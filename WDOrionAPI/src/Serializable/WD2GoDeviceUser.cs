/*
 * Links a device user's status, id and auth code to the device it belongs to, serialized as a
 * device_user element.
 */
using System.Runtime.Serialization;

namespace WDOrionAPI.Serializable
{
    [DataContract(Name = "device_user", Namespace = "")]
    public class WD2GoDeviceUser
    {
        [DataMember(Name = "status", Order = 1)]
        public string Status { get; set; }

        [DataMember(Name = "device_user_id", Order = 2)]
        public string DeviceUserId { get; set; }

        [DataMember(Name = "device_user_auth_code", Order = 3)]
        public string DeviceUserAuthCode { get; set; }

        /// <summary>
        /// The data member is this protected property, which DataContractSerializer still handles.
        /// The public Device wrapper has no attribute, so the device is written once.
        /// </summary>
        [DataMember(Name = "device", Order = 4)]
        protected WD2GoDevice InternalDevice { get; set; }

        public WD2GoDevice Device
        {
            get { return InternalDevice; }
            set { InternalDevice = value; }
        }
    }
}
