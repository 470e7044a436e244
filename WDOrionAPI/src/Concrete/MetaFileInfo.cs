/*
 * Records one file's path pieces, size, modification time and deleted flag. It is built from a
 * listing file, a metadata db record, a file info entry or a raw full path. The string
 * constructors split Path and Name at the last forward slash, while the file info constructor uses
 * the platform path functions. Every non-default constructor sets FullPath.
 */
using System;
using WDOrionAPI.Serializable;

namespace WDOrionAPI.Concrete
{
    public class MetaFileInfo
    {
        public MetaFileInfo()
        {

        }

        /// <summary>
        /// FileComponent has no deleted flag, so a file copied from a listing starts as not
        /// deleted.
        /// </summary>
        public MetaFileInfo(FileComponent file)
        {
            Path = file.Path;
            Name = file.Name;
            FullPath = file.FullPath;
            Size = file.Size;
            IsDeleted = false;
            Modified = file.ModifiedTime;
        }

        public MetaFileInfo(MetaDbInfoFile file)
        {
            this.Path = file.Path;
            this.Name = file.Name;
            this.Size = file.Size;
            // A negative db time becomes 0 before the UInt32 cast, instead of wrapping to a huge
            // value.
            this.Modified = (UInt32)(file.Modified<0 ? 0 : file.Modified);
            this.IsDeleted = file.IsDeleted;
            this.FullPath = file.Path + "/" + file.Name;
        }

        public MetaFileInfo(OrionFileInfo file)
        {
            FullPath = file.Path;
            // A negative wire size becomes 0 before the unsigned cast.
            Size = file.Size < 0 ? 0 : (UInt64)file.Size;
            Modified = file.ModifiedTime;
            IsDeleted = false;
            FullPath.Replace("/", System.IO.Path.DirectorySeparatorChar.ToString());
            Path = System.IO.Path.GetDirectoryName(FullPath).Replace(System.IO.Path.DirectorySeparatorChar.ToString(), "/");
            Name = System.IO.Path.GetFileName(FullPath);
        }

        public MetaFileInfo(string fullPath)
        {
            FullPath = fullPath;
            Modified = 0;
            IsDeleted = false;
            Size = 0;

            // Splits at the last forward slash: "/shares/a/b.txt" gives Path "/shares/a" and Name
            // "b.txt", and "/x" gives Path "" and Name "x". With no slash at all, Path and Name
            // stay null.
            int last = fullPath.LastIndexOf("/");
            if (last != -1)
            {
                Path = fullPath.Substring(0, last);
                Name = fullPath.Substring(last + 1);
            }
        }

        public MetaFileInfo(string fullPath, uint modified, bool isDeleted, UInt64 size)
        {
            FullPath = fullPath;
            Modified = modified;
            IsDeleted = isDeleted;
            Size = size;
            // This is the same last-slash split as the single-argument constructor; a full path
            // ending in a slash yields an empty Name.
            int last = fullPath.LastIndexOf("/");
            if (last != -1)
            {
                Path = fullPath.Substring(0, last);
                Name = fullPath.Substring(last + 1);
            }
        }

        public string Path { get; set; }

        public string Name { get; set; }

        public string FullPath { get; set; }

        public bool IsDeleted { get; set; }

        public uint Modified { get; set; }

        public UInt64 Size { get; set; }
    }
}
