/*
 * Declares data contracts for directory replies: a status with mtime, a path-only directory entry,
 * a fuller entry with size, name and times, and two list types whose items are named entry under a
 * dir element. Element names and Order values fix how the serializer matches the received members.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WDOrionAPI.Serializable
{
    [DataContract(Name = "dir", Namespace = "")]
    public class Dir
    {
        [DataMember(Name = "status", Order = 1)]
        public string Status { get; set; }

        [DataMember(Name = "mtime", Order = 2)]
        public uint MTime { get; set; }
    }

    [DataContract(Namespace = "", Name = "entry")]
    public class DirInfoEntry
    {
        /// <summary>
        /// DirInfoEntry carries one full path but no separate name or size, so DirComponent splits
        /// the path itself.
        /// </summary>
        [DataMember(Name = "is_dir", Order = 1)]
        public bool IsDir { get; set; }

        [DataMember(Name = "path", Order = 2)]
        public string Path { get; set; }

        [DataMember(Name = "mtime", Order = 3)]
        public uint ModifiedTime { get; set; }
    }

    /// <summary>
    /// Both collection types share the contract name dir with items named entry, so the target type
    /// chosen at deserialization decides which entry shape is read.
    /// </summary>
    [CollectionDataContract(ItemName = "entry", Name = "dir", Namespace = "")]
    [KnownType(typeof(DirInfoEntry[]))]
    public class DirInfoEntries : List<DirInfoEntry>
    {

    }

    [DataContract(Name = "entry", Namespace = "")]
    public class DirComponentEntry
    {
        [DataMember(Name = "is_dir", Order = 1)]
        public bool IsDir { get; set; }

        [DataMember(Name = "size", Order = 2)]
        public long Size { get; set; }

        [DataMember(Name = "path", Order = 3)]
        public string Path { get; set; }

        [DataMember(Name = "name", Order = 4)]
        public string Name { get; set; }

        [DataMember(Name = "mtime", Order = 5)]
        public uint ModifiedTime { get; set; }

        [DataMember(Name = "ctime", Order = 6)]
        public uint CreationsTime { get; set; }
    }

    [CollectionDataContract(ItemName = "entry", Name = "dir", Namespace = "")]
    [KnownType(typeof(DirComponentEntry[]))]
    public class DirComponentEntries : List<DirComponentEntry>
    {
        
    }
}
