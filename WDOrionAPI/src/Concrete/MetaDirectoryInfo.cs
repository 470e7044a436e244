/*
 * Records one directory's path, modification time and deleted flag, together with a list of its
 * files. It can be built from a listing directory, a metadata db record, a directory info entry or
 * raw values.
 */
using System;
using System.Collections.Generic;
using WDOrionAPI.Serializable;

namespace WDOrionAPI.Concrete
{
    public class MetaDirectoryInfo
    {
        protected MetaDirectoryInfo()
        {

        }
        public MetaDirectoryInfo(DirComponent dir)
        {
            // Takes the directory's FullPath, which ends in a slash, as Path, and starts it as not
            // deleted.
            Path = dir.FullPath;
            Modified = dir.ModifiedTime;
            IsDeleted = false;
            Files = new List<MetaFileInfo>();
        }

        public MetaDirectoryInfo(MetaDbInfoDir dir)
        {
            // The db record's signed time is clamped so that a negative value becomes 0 instead of
            // wrapping in the UInt32 cast.
            this.Modified = (UInt32)(dir.Modified<0 ? 0 : dir.Modified);
            this.IsDeleted = dir.IsDeleted;
            this.Path = dir.Path + "/" + dir.Name;
            Files = new List<MetaFileInfo>();
        }

        public MetaDirectoryInfo(DirInfoEntry dir)
        {
            Path = dir.Path;
            Modified = dir.ModifiedTime;
            IsDeleted = false;
            Files = new List<MetaFileInfo>();
        }

        /// <summary>
        /// Files is not initialised here or in the next constructor, so it stays null until
        /// assigned, unlike the other constructors, which start it empty.
        /// </summary>
        public MetaDirectoryInfo(string path)
        {
            Path = path;
            Modified = 0;
            IsDeleted = false;
        }

        public MetaDirectoryInfo(string path, uint modified, bool isDeleted)
        {
            Path = path;
            Modified = modified;
            IsDeleted = isDeleted;
        }

        public List<MetaFileInfo> Files { get; set; }

        public string Path { get; set; }

        public bool IsDeleted { get; set; }

        public uint Modified { get; set; }
    }
}
