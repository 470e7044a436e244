/*
 * Collects a directory's child directories and files into two lists. Deserialized entries are
 * turned into DirComponent or FileComponent as they are added. Both lists start empty and are
 * filled only through the internal Add overloads, which append without checking for duplicates.
 */
using System.Collections.Generic;
using WDOrionAPI.Serializable;

namespace WDOrionAPI.Concrete
{
    public class DirListing
    {
        internal DirListing()
        {
            Directories = new System.Collections.Generic.List<DirComponent>();
            Files = new System.Collections.Generic.List<FileComponent>();
        }

        internal void Add(DirComponent entry)
        {
            Directories.Add(entry);
        }

        internal void Add(DirComponentEntry entry)
        {
            // A DirComponentEntry can describe either kind, so IsDir picks both the wrapper type
            // and the list it lands in.
            if (entry.IsDir)
            {
                Directories.Add(new DirComponent(entry));
            }
            else
            {
                Files.Add(new FileComponent(entry));
            }
        }

        internal void Add(FileComponent entry)
        {
            Files.Add(entry);
        }

        internal void Add(FileComponentEntry entry)
        {
            Files.Add(new FileComponent(entry));
        }

        public List<DirComponent> Directories { get; protected set; }

        public List<FileComponent> Files { get; protected set; }
    }
}
