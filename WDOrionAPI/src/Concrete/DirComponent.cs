/*
 * Holds one directory from a device listing: its path, name, full path and two uint timestamps. It
 * can be built from either of two deserialized entry shapes or from raw values. Each of the three
 * internal constructors sets FullPath so that it ends in a slash. Instances order against each
 * other by modification time only.
 */
using System.IO;
using WDOrionAPI.Serializable;

namespace WDOrionAPI.Concrete
{
    public class DirComponent
    {
        protected DirComponent()
        {

        }

        internal DirComponent(DirComponentEntry entry)
        {
            Path = entry.Path;
            Name = entry.Name;
            ModifiedTime = entry.ModifiedTime;
            CreationTime = entry.CreationsTime;
            // A directory's FullPath gets a trailing slash, so Path "/shares" and Name "docs"
            // become "/shares/docs/".
            FullPath = Path+"/"+Name+"/";            
        }

        internal DirComponent(DirInfoEntry entry)
        {
            FullPath = entry.Path;
            ModifiedTime = entry.ModifiedTime;
            FullPath.Replace("/", System.IO.Path.DirectorySeparatorChar.ToString());
            // For "/shares/photos", Path becomes "/shares" with forward slashes restored and Name
            // becomes "photos". Path stays null when GetDirectoryName returns null, as it does for
            // a root path.
            Path = System.IO.Path.GetDirectoryName(FullPath)?.Replace(System.IO.Path.DirectorySeparatorChar.ToString(), "/");
            Name = System.IO.Path.GetFileName(FullPath);
            // The trailing slash is added only after Path and Name were taken from the untrimmed
            // value.
            FullPath = FullPath.TrimEnd('/') + "/";
        }

        internal DirComponent(string path, string name, uint created, uint modified)
        {
            Path = path;
            Name = name;
            ModifiedTime = modified;
            CreationTime = created;
            FullPath = Path+"/"+Name+"/";
        }

        public string Path { get; protected set; }

        public string Name { get; protected set; }

        public string FullPath { get; protected set; }

        public uint ModifiedTime { get; protected set; }

        public uint CreationTime { get; protected set; }

        /// <summary>
        /// Compares ModifiedTime alone, so two directories with equal timestamps compare as 0
        /// whatever their names.
        /// </summary>
        public virtual int CompareTo(DirComponent entry)
        {
            return this.ModifiedTime.CompareTo(entry.ModifiedTime);
        }
    }
}
