/*
 * Describes one account with its id, names, and admin and password flags, serialized as a user
 * element with no XML namespace.
 */
using System.Runtime.Serialization;

namespace WDOrionAPI.Serializable
{
    [DataContract(Name = "user", Namespace = "")]
    public class User
    {
        /// <summary>
        /// Order fixes the element sequence from user_id through is_password.
        /// DataContractSerializer expects that sequence when reading, so renumbering changes the
        /// accepted layout.
        /// </summary>
        [DataMember(Name = "user_id", Order = 1)]
        public string UserId { get; set; }

        [DataMember(Name = "username", Order = 2)]
        public string UserName { get; set; }

        [DataMember(Name = "fullname", Order = 3)]
        public string FullName { get; set; }

        [DataMember(Name = "is_admin", Order = 4)]
        public bool IsAdmin { get; set; }

        [DataMember(Name = "is_password", Order = 5)]
        public bool IsPassword { get; set; }
    }
}
