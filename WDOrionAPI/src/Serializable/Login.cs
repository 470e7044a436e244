/*
 * Declares internal data contracts for local login, login, logout and EULA acceptance replies. The
 * first three carry a status string, with local login adding a server name and login a user id.
 * The EULA reply carries only its accepted value, as a string.
 */
using System.Runtime.Serialization;
namespace WDOrionAPI.Serializable
{
    [DataContract(Name = "local_login", Namespace = "")]
    class LocalLogin
    {
        [DataMember(Name = "status", Order = 1)]
        public string Status { get; set; }

        [DataMember(Name = "wd2go_server", Order = 2)]
        public string WD2GoServer { get; set; }
    }

    [DataContract(Name = "login", Namespace = "")]
    class Login
    {
        [DataMember(Name = "status", Order = 1)]
        public string Status { get; set; }

        [DataMember(Name = "user_id", Order = 2)]
        public string UserId { get; set; }
    }

    [DataContract(Name = "logout", Namespace = "")]
    class Logout
    {
        [DataMember(Name = "status", Order = 1)]
        public string Status { get; set; }
    }

    [DataContract(Name = "eula_acceptance", Namespace = "")]
    class EulaAcceptance
    {
        [DataMember(Name = "accepted", Order = 1)]
        public string Accepted { get; set; }
    }
}
