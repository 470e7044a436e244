/*
 * A list of User, serialized as a users element whose items are user elements.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WDOrionAPI.Serializable
{
    [CollectionDataContract(Name = "users", Namespace = "", ItemName = "user"), KnownType(typeof(User[]))]
    public class Users : List<User>
    {
    }
}
