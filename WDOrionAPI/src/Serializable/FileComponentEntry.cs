/*
 * Declares data contracts for file replies: a single file's info with its full path, and a listing
 * entry with separate path and name. There is also a list of such entries, a status with mtime,
 * and a status for file contents. FileComponent and MetaFileInfo read the first two and clamp a
 * negative size to zero.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WDOrionAPI.Serializable
{
    [DataContract(Name = "file", Namespace = "")]
    public class OrionFileInfo
    {
        [DataMember(Name = "is_dir", Order = 1)]
        public bool IsDir { get; set; }

        /// <summary>
        /// Size is signed here; consumers clamp negatives to 0 before converting to UInt64.
        /// </summary>
        [DataMember(Name = "size", Order = 2)]
        public long Size { get; set; }

        [DataMember(Name = "path", Order = 3)]
        public string Path { get; set; }

        [DataMember(Name = "mtime", Order = 4)]
        public uint ModifiedTime { get; set; }

        [DataMember(Name = "ctime", Order = 5)]
        public uint CreationTime { get; set; }
    }

    [DataContract(Name = "entry", Namespace = "")]
    public class FileComponentEntry
    {
        /// <summary>
        /// Unlike DirComponentEntry, is_dir binds to a string here, and FileComponent's constructor
        /// does not read it.
        /// </summary>
        [DataMember(Name = "is_dir", Order = 1)]
        public string IsDir { get; set; }

        [DataMember(Name = "size", Order = 2)]
        public long Size { get; set; }

        [DataMember(Name = "path", Order = 3)]
        public string path { get; set; }

        [DataMember(Name = "name", Order = 4)]
        public string Name { get; set; }

        [DataMember(Name = "mtime", Order = 5)]
        public uint ModifiedTime { get; set; }

        [DataMember(Name = "ctime", Order = 6)]
        public uint CreationTime { get; set; }
    }

    [CollectionDataContract(ItemName = "entry", Name = "file", Namespace = "")]
    [KnownType(typeof(FileComponentEntry))]
    public class FileComponentEntries : List<FileComponentEntry>
    {

    }

    /// <summary>
    /// Same member shape as Dir, but read from a file root element.
    /// </summary>
    [DataContract(Name = "file", Namespace = "")]
    public class FileMTime
    {
        [DataMember(Name = "status", Order = 1)]
        public string Status { get; set; }

        [DataMember(Name = "mtime", Order = 2)]
        public uint MTime { get; set; }
    }

    [DataContract(Name = "file_contents", Namespace = "")]
    public class FileContents
    {
        [DataMember(Name = "status", Order = 1)]
        public string Status { get; set; }
    }
}
