/*
 * Declares data contracts for share replies: a status, full share records with access lists, and
 * internal wrappers that nest an array of shares two levels deep. It also declares a lighter list
 * holding only share names and USB handles. Share exposes its first access entry through a
 * property that yields an empty record when no access list was received.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using WDOrionAPI.Concrete;

namespace WDOrionAPI.Serializable
{
    /// <summary>
    /// The result of retrieving the shares on the device.
    /// </summary>
    [DataContract(Name="shares", Namespace="")]
    public class SharesStatus
    {
        [DataMember (Name="status", Order=1)]
        public string Status      { get; set; }
    }

    /// <summary>
    /// Information for a specific share on the device.
    /// </summary>
    [DataContract]
    public class Share
    {
        [DataMember(Name = "share_name")]
        public string ShareName { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        /// <summary>
        /// Size binds as an unsigned number, while capacity, read-only and several other fields
        /// bind as strings.
        /// </summary>
        [DataMember(Name = "size")]
        public UInt64 Size { get; set; }

        [DataMember(Name = "remote_access")]
        public bool RemoteAccess { get; set; }

        [DataMember(Name = "public_access")]
        public bool PublicAccess { get; set; }

        [DataMember(Name = "media_serving")]
        public string MediaServing { get; set; }

        [DataMember(Name = "volume_id")]
        public string VolumeID { get; set; }

        [DataMember(Name = "dynamic_volume")]
        public string DynamicVolume { get; set; }

        [DataMember(Name = "capacity")]
        public string Capacity { get; set; }

        [DataMember(Name = "read_only")]
        public string ReadOnly { get; set; }

        [DataMember(Name = "usb_handle")]
        public string USBHandle { get; set; }

        [DataMember(Name = "file_system_type")]
        public string FileSystemType { get; set; }

        [DataMember(Name = "share_access")]
        public ShareAccess[] ShareAccesses { get; set; }

        /// <summary>
        /// Returns the first access entry. When ShareAccesses is null, for example because
        /// share_access was absent, FirstOrDefault throws ArgumentNullException and the caught case
        /// returns a new empty ShareAccess. An empty array instead yields null.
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
    internal class Shares
    {
        [DataMember (Name="share")]
        public Share[] shares { get; set; }
    }

    /// <summary>
    /// This is the outermost contract; share records are reached through Shares.shares, two levels
    /// down.
    /// </summary>
    [DataContract]
    internal class SharesRoot
    {
        [DataMember (Name="shares")]
        public Shares Shares{ get; set; }
    }
    /// <summary>
    /// Lightweight share entry holding only the name and USB handle, read from the share items of a
    /// share_names list.
    /// </summary>
    [DataContract(Name="share", Namespace="")]
    [KnownType(typeof(ShareNamesShare))]
    
    public class ShareNamesShare
    {
        [DataMember(Name = "share_name", Order = 1)]
        public string ShareName { get; set; }

        [DataMember(Name = "usb_handle", Order = 2)]
        public string USBHandle { get; set; }
    }

    [CollectionDataContract(Name="share_names", ItemName="share", Namespace="")]
    [KnownType(typeof(ShareNamesShare []))]
    public class ShareNames : List<ShareNamesShare>
    {    }
}
