/*
 * Maps a share's name and its access entries from data-contract fields, with an internal wrapper
 * type that matches the enclosing share_access_list object.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace WDOrionAPI.Serializable
{
    [DataContract]
    public class ShareAccessList
    {
        [DataMember(Name = "share_name")]
        public string ShareName { get; set; }

        [DataMember(Name = "share_access")]
        public ShareAccess[] ShareAccesses { get; set; }

        /// <summary>
        /// Returns the first entry, so an empty array yields null. A null array makes
        /// FirstOrDefault throw ArgumentNullException, which is turned into a fresh default
        /// ShareAccess.
        /// </summary>
        public ShareAccess ShareAccess
        {
            get
            {
                try
                {
                    return ShareAccesses.FirstOrDefault();
                }
                catch (ArgumentNullException)
                {
                    return new ShareAccess();
                }
            }
        }
    }

    [DataContract]
    internal class ShareAccessRoot
    {
        [DataMember(Name = "share_access_list")]
        public ShareAccessList ShareAccess { get; set; }
    }
}
