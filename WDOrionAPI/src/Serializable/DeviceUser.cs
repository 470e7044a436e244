/*
 * Defines data contracts for device-user records in several shapes. DeviceUserInfo covers the full
 * record. The internal wrappers nest it under device_user or device_users members, and DeviceUsers
 * reads a device_users collection directly. DeviceUserDAC, DeviceUser with DeviceUserDevice, and
 * DeviceUserActivation describe other replies about a device user. Several of these types share
 * the root name device_user, so the type the caller asks the serializer for decides which shape is
 * read.
 */
using System.Collections.Generic;
using System.Xml.Schema;
using System.Runtime.Serialization;

namespace WDOrionAPI.Serializable
{
    #region Device User Info

    /// <summary>
    /// No member here sets Order, so the data contract serializer writes and expects these elements
    /// in alphabetical order of their names rather than in the order listed.
    /// </summary>
    [DataContract(Name = "device_user", Namespace = "")]
    public class DeviceUserInfo
    {
        [DataMember(Name = "device_user_id")]
        public string DeviceUserId { get; set; }

        [DataMember(Name = "device_user_auth_code")]
        public string DeviceUserAuthCode { get; set; }

        [DataMember(Name = "username")]
        public string UserName { get; set; }

        [DataMember(Name = "device_reg_date")]
        public string DeviceRegDate { get; set; }

        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "active")]
        public string Active { get; set; }

        [DataMember(Name = "email")]
        public string Email { get; set; }

        [DataMember(Name = "dac")]
        public string DAC { get; set; }

        [DataMember(Name = "dac_expiration")]
        public string DACExpiration { get; set; }

        [DataMember(Name = "type_name")]
        public string TypeName { get; set; }

        [DataMember(Name = "application")]
        public string Application { get; set; }

        [DataMember(Name = "enable_wan_access")]
        public string EnableWanAccess { get; set; }

        [DataMember(Name = "user_id")]
        public string UserId { get; set; }
    }

    /// <summary>
    /// With no Name or Namespace set, the contract name is the class name and the namespace comes
    /// from the CLR namespace; only the member names are fixed here.
    /// </summary>
    [DataContract]
    internal class DeviceUserInfoRoot
    {
        /// <summary>
        /// Wraps a single record under a device_user member.
        /// </summary>
        [DataMember(Name = "device_user")]
        public DeviceUserInfo DeviceUserInfo { get; set; }
    }

    [DataContract]
    internal class DeviceUserInfoList
    {
        /// <summary>
        /// Holds the device_user entries as an array when they are nested under device_users.
        /// </summary>
        [DataMember(Name = "device_user")]
        public DeviceUserInfo[] DeviceUserInfo { get; set; }
    }

    [DataContract]
    internal class DeviceUserInfoListRoot
    {
        /// <summary>
        /// Outer wrapper for the form in which the list sits under a device_users member.
        /// </summary>
        [DataMember(Name = "device_users")]
        public DeviceUserInfoList DeviceUserInfoList { get; set; }
    }


    /// <summary>
    /// Reads device_users directly as a list whose items are device_user elements, with no separate
    /// wrapper object.
    /// </summary>
    [CollectionDataContract(Name = "device_users", Namespace = "", ItemName = "device_user")]
    [KnownType(typeof(DeviceUserInfo[]))]
    public class DeviceUsers : List<DeviceUserInfo>
    {
    }

    #endregion Device User Info

    #region Device User DAC

    /// <summary>
    /// Its member for the auth value is named device_user_auth, whereas DeviceUserInfo uses
    /// device_user_auth_code for the same kind of value.
    /// </summary>
    [DataContract(Name = "device_user", Namespace = "")]
    public class DeviceUserDAC
    {
        [DataMember(Name = "device_user_id", Order = 1)]
        public string DeviceUserId { get; set; }

        [DataMember(Name = "device_user_auth", Order = 2)]
        public string DeviceUserAuth { get; set; }

        [DataMember(Name = "dac", Order = 3)]
        public string Dac { get; set; }

        [DataMember(Name = "dac_expiration", Order = 4)]
        public string DacExpiration { get; set; }
    }

    #endregion Device User DAC

    #region Device User Device

    [DataContract(Name = "device_user", Namespace = "")]
    public class DeviceUser
    {
        [DataMember(Name = "status", Order = 1)]
        public string Status { get; set; }

        [DataMember(Name = "device_user_id", Order = 2)]
        public string DeviceUserId { get; set; }

        /// <summary>
        /// When nested here, the element is named device by this DataMember, whatever the contract
        /// name of DeviceUserDevice.
        /// </summary>
        [DataMember(Name = "device", Order = 3)]
        public DeviceUserDevice Device { get; set; }
    }

    /// <summary>
    /// Port and connection fields are uint, so a negative or non-numeric value in the reply makes
    /// deserialization fail rather than giving zero.
    /// </summary>
    [DataContract(Name = "device_userDevice", Namespace = "")]
    public class DeviceUserDevice
    {
        [DataMember(Name = "name", Order = 1)]
        public string Name { get; set; }

        [DataMember(Name = "serial_no", Order = 2)]
        public string SerialNo { get; set; }

        [DataMember(Name = "user_sub_domain", Order = 3)]
        public string UserSubDomain { get; set; }

        [DataMember(Name = "server_domain", Order = 4)]
        public string ServerDomain { get; set; }

        [DataMember(Name = "http_port", Order = 5)]
        public uint HttpPort { get; set; }

        [DataMember(Name = "https_port", Order = 6)]
        public uint HttpsPort { get; set; }

        [DataMember(Name = "local_ip", Order = 7)]
        public string LocalIp { get; set; }

        [DataMember(Name = "connection", Order = 8)]
        public uint Connection { get; set; }

        [DataMember(Name = "type", Order = 9)]
        public string Type { get; set; }
        
        [DataMember(Name = "type_name", Order = 10)]
        public string TypeName { get; set; }

        [DataMember(Name = "local_http_port", Order = 11)]
        public uint LocalHttpPort { get; set; }

        [DataMember(Name = "local_https_port", Order = 12)]
        public uint LocalHttpsPort { get; set; }
    }

    #endregion Device User Device

    #region Device User Activation

    /// <summary>
    /// Maps a device_user_activation reply; every field, including status, is kept as a plain
    /// string.
    /// </summary>
    [DataContract(Name = "device_user_activation", Namespace = "")]
    public class DeviceUserActivation
    {
        [DataMember(Name = "device_id", Order = 1)]
        public string DeviceId { get; set; }

        [DataMember(Name = "device_user_id", Order = 2)]
        public string DeviceUserId { get; set; }

        [DataMember(Name = "device_user_auth", Order = 3)]
        public string DeviceUserAuth { get; set; }

        [DataMember(Name = "device_subdomain", Order = 4)]
        public string DeviceSubdomain { get; set; }

        [DataMember(Name = "status", Order = 5)]
        public string Status { get; set; }
    }

    #endregion Device User Activation
}
