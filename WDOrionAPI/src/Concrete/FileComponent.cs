/*
 * Holds one file from a device listing: path, name, full path, size and two timestamps. It is
 * built from three deserialized entry shapes or from raw values. Negative sizes from the wire
 * become zero. FullPath joins Path and Name with a slash and no trailing slash, and files order by
 * modification time only.
 */
using System;
using System.IO;
using WDOrionAPI.Serializable;

namespace WDOrionAPI.Concrete
{
    public class FileComponent
    {
        protected FileComponent()
        {

        }

        internal FileComponent(DirComponentEntry entry)
        {
            Path = entry.Path;
            Name = entry.Name;
            // Size arrives as a signed long; a negative value such as -1 is clamped to 0 before
            // the unsigned cast, where it would otherwise wrap to UInt64.MaxValue.
            Size = entry.Size < 0 ? 0 : (UInt64)entry.Size;
            ModifiedTime = entry.ModifiedTime;
            CreationTime = entry.CreationsTime;
            // Files get no trailing slash: "/shares" and "a.txt" give "/shares/a.txt".
            FullPath = Path + "/" + Name;
        }

        internal FileComponent(FileComponentEntry entry)
        {
            Path = entry.path;
            Name = entry.Name;
            Size = entry.Size < 0 ? 0 : (UInt64)entry.Size;
            ModifiedTime = entry.ModifiedTime;
            CreationTime = entry.CreationTime;
            FullPath = Path + "/" + Name;
        }

        internal FileComponent(OrionFileInfo entry)
        {
            FullPath = entry.Path;
            Size = entry.Size < 0 ? 0 : (UInt64)entry.Size;
            ModifiedTime = entry.ModifiedTime;
            CreationTime = entry.CreationTime;
            FullPath.Replace("/", System.IO.Path.DirectorySeparatorChar.ToString());
            // Splits the received full path, so "/shares/a/b.txt" gives Path "/shares/a" and Name
            // "b.txt", with separators turned back into forward slashes; FullPath keeps the value
            // as received.
            Path = System.IO.Path.GetDirectoryName(FullPath).Replace(System.IO.Path.DirectorySeparatorChar.ToString(), "/");
            Name = System.IO.Path.GetFileName(FullPath);
        }

        internal FileComponent(string path, string name, UInt64 size, uint modified, uint creationTime)
        {
            Path = path;
            Name = name;
            Size = size;
            ModifiedTime = modified;
            CreationTime = creationTime;
            FullPath = Path + "/" + Name;
        }

        public string Path { get; protected set; }

        public string Name { get; protected set; }

        public string FullPath { get; protected set; }

        public UInt64 Size { get; protected set; }

        public uint ModifiedTime { get; protected set; }

        public uint CreationTime { get; protected set; }

        /// <summary>
        /// Compares ModifiedTime only; size and name play no part in the order.
        /// </summary>
        public virtual int CompareTo(FileComponent entry)
        {
            return this.ModifiedTime.CompareTo(entry.ModifiedTime);
        }
    }
}
