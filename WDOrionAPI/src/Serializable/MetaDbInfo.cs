/*
 * Declares data contracts for a metadata database dump: a root wrapping an info object that holds
 * generation, update and purge times plus arrays of file and directory records. Each record stores
 * its parent path and name separately, with signed int times that MetaFileInfo and
 * MetaDirectoryInfo clamp to zero when negative. FullPath joins parent and name with a slash.
 */
using System;
using System.Runtime.Serialization;

namespace WDOrionAPI.Serializable
{
    [System.Serializable]
    [DataContract(Name = "dirs")]
    public class MetaDbInfoDir
    {
        [DataMember(Name = "deleted")]
        public bool IsDeleted { get; set; }

        [DataMember(Name = "path")]
        public string ParentPath { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "modified")]
        public int Modified { get; set; }

        [DataMember(Name = "last_updated")]
        public int LastUpdated { get; set; }

        /// <summary>
        /// For directories Path returns the joined full path, so ParentPath "/shares" with Name
        /// "docs" gives "/shares/docs"; for files Path is the parent only.
        /// </summary>
        public string Path
        {
            get
            {
                return this.FullPath;
            }
        }

        public string FullPath
        {
            get
            {
                return this.ParentPath + "/" + this.Name;
            }
        }
    }

    [System.Serializable]
    [DataContract(Name = "files")]
    public class MetaDbInfoFile
    {
        [DataMember(Name = "deleted")]
        public bool IsDeleted { get; set; }

        [DataMember(Name = "path")]
        public string ParentPath { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "size")]
        public UInt64 Size { get; set; }


        [DataMember(Name = "modified")]
        public int Modified { get; set; }

        [DataMember(Name = "last_updated")]
        public int LastUpdated { get; set; }

        /// <summary>
        /// For files, ParentPath "/shares/a" with Name "b.txt" gives Path "/shares/a" and FullPath
        /// "/shares/a/b.txt".
        /// </summary>
        public string Path
        {
            get
            {
                return this.ParentPath;
            }
        }

        public string FullPath
        {
            get
            {
                return this.ParentPath + "/" + this.Name;
            }
        }

    }

    [System.Serializable]
    [DataContract]
    public class MetaDbInfo
    {
        [DataMember(Name = "generated_time")]
        public int GeneratedTime { get; set; }

        /// <summary>
        /// Nullable, so a missing last_updated_db_time stays null instead of reading as 0.
        /// </summary>
        [DataMember(Name = "last_updated_db_time")]
        public int? LastDbUpdateTime { get; set; }

        [DataMember(Name = "last_purge_time")]
        public int LastPurgeTime { get; set; }

        [DataMember(Name = "files")]
        public MetaDbInfoFile[] Files {get; set;}

        [DataMember(Name = "dirs")]
        public MetaDbInfoDir[] Directories {get; set;}
    }

    /// <summary>
    /// This is the outermost contract; its metadb_info member holds the whole MetaDbInfo.
    /// </summary>
    [DataContract]
    internal class MetaDbInfoRoot
    {
        [DataMember(Name = "metadb_info")]
        public MetaDbInfo Info { get; set; }
    }
}
