/*
 * Holds a metadata database snapshot as lists of directory and file records, plus generation and
 * purge times. Deserialized db records are wrapped in the Concrete types on Add, while
 * already-built records are appended as given.
 */
using System.Collections.Generic;
using WDOrionAPI.Serializable;

namespace WDOrionAPI.Concrete
{
    public class MetaDBInfo
    {
        internal MetaDBInfo()
        {
            Directories = new List<MetaDirectoryInfo>();
            Files = new List<MetaFileInfo>();
        }

        internal void Add(MetaDbInfoDir info)
        {
            Directories.Add(new MetaDirectoryInfo(info));
        }

        internal void Add(MetaDirectoryInfo info)
        {
            Directories.Add(info);
        }

        internal void Add(MetaDbInfoFile info)
        {
            Files.Add(new MetaFileInfo(info));
        }

        internal void Add(MetaFileInfo info)
        {
            Files.Add(info);
        }

        public List<MetaDirectoryInfo> Directories { get; protected set; }

        public List<MetaFileInfo> Files { get; protected set; }

        /// <summary>
        /// Neither time is set by the constructor, so both read 0 until assigned.
        /// </summary>
        public uint GeneratedTime { get; set; }

        public uint LastPurgeTime { get; set; }
    }
}
