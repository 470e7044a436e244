/*
 * Declares the share access reply, which binds only a status string, and the per-user access
 * record, which holds a user id, a user name and an access value as strings.
 */
using System.Runtime.Serialization;

namespace WDOrionAPI.Serializable
{
    [DataContract(Name = "share_access", Namespace = "")]
    [KnownType(typeof(ShareAccess))]
    
    public class ShareAccessStatus
    {
        [DataMember(Name = "status", Order = 1)]
        public string Status { get; set; }
    }

    [DataContract]
    public class ShareAccess
    {
        [DataMember(Name="user_id")]
        public string UserId            { get; set; }

        [DataMember(Name="username")]
        public string UserName          { get; set; }

        [DataMember(Name="access")]
        public string Access            { get; set; }
    }
}
