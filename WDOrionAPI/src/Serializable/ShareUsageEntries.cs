/*
 * Declares data contracts for storage usage. Each share entry holds a name plus total, video,
 * photo, music and other usage as UInt64. Two internal lists of these entries differ only in
 * element names: one uses shares with share items, the other storage_usage with shares items.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WDOrionAPI.Serializable
{
    [DataContract(Name = "share", Namespace = "")]
    public class ShareUsageEntry
    {
        [DataMember(Name = "sharename", Order = 1)]
        public string ShareName { get; set; }

        [DataMember(Name = "usage", Order = 2)]
        public UInt64 Usage { get; set; }

        [DataMember(Name = "video", Order = 3)]
        public UInt64 Video { get; set; }

        [DataMember(Name = "photos", Order = 4)]
        public UInt64 Photos { get; set; }

        [DataMember(Name = "music", Order = 5)]
        public UInt64 Music { get; set; }

        [DataMember(Name = "other", Order = 6)]
        public UInt64 Other { get; set; }
    }

    [CollectionDataContract(ItemName = "share", Name = "shares", Namespace = "")]
    [KnownType(typeof(ShareUsageEntry[]))]
    class ShareUsageEntries : List<ShareUsageEntry>
    {
    }

    /// <summary>
    /// Same item type as ShareUsageEntries, but each item is read from a shares element under
    /// storage_usage.
    /// </summary>
    [CollectionDataContract(ItemName = "shares", Name = "storage_usage", Namespace = "")]
    [KnownType(typeof(ShareUsageEntry[]))]
    class ShareUsageEntriesParent : List<ShareUsageEntry>
    {
    }
}
