// Stand-in for the Xceed zip library, which no registry serves: only the members this program calls,
// handing the zip work to DotNetZip. Changes outside an AutoBatchUpdate are written at once.
using System;
using System.IO;
using Ionic.Zip;
using Ionic.Zlib;

namespace Xceed.FileSystem
{
    public class FileSystemEvents
    {
        // user data, entries written, entries in all; returns false to stop writing
        public event Func<object, int, int, bool> Progress;

        internal bool OnProgress(object userData, int done, int total)
        {
            return Progress == null || Progress(userData, done, total);
        }
    }

    public class DiskFolder
    {
        public readonly string FullName;

        public DiskFolder(string fullName)
        {
            FullName = fullName;
        }
    }

    public class DiskFile
    {
        private readonly string fullName;

        public DiskFile(string fullName)
        {
            this.fullName = fullName;
        }

        public void CopyTo(FileSystemEvents events, object userData, AbstractFolder destination, bool replaceExisting)
        {
            if (!File.Exists(fullName))
                throw new FileNotFoundException("Could not find file " + fullName, fullName);
            destination.Add(Path.GetFileName(fullName), replaceExisting, events, userData, zip => zip.AddFile(fullName, destination.Name));
        }
    }

    // A folder inside a zip archive; the archive itself is its root.
    public class AbstractFolder
    {
        internal Zip.ZipArchive Archive;
        internal string Name = "";

        public AbstractFolder CreateFolder(string name)
        {
            var folder = new AbstractFolder { Archive = Archive, Name = Name + name + "/" };
            if (Archive.Zip[folder.Name] == null)
            {
                Archive.Zip.AddDirectoryByName(folder.Name);
                Archive.Changed(null, null);
            }
            return folder;
        }

        public void CreateFile(string name, byte[] data, string comment, bool replaceExisting, FileSystemEvents events, object userData)
        {
            Add(name, replaceExisting, events, userData, zip => zip.AddEntry(Name + name, data)).Comment = comment;
        }

        internal ZipEntry Add(string name, bool replaceExisting, FileSystemEvents events, object userData, Func<ZipFile, ZipEntry> add)
        {
            if (Archive.Zip[Name + name] != null)
            {
                if (!replaceExisting)
                    throw new IOException(Name + name + " already exists");
                Archive.Zip.RemoveEntry(Name + name);
            }
            var entry = add(Archive.Zip);
            Archive.Changed(events, userData);
            return entry;
        }
    }
}

namespace Xceed.Zip
{
    using Xceed.FileSystem;

    public class ZipArchive : AbstractFolder
    {
        internal readonly ZipFile Zip;
        internal int Batches;
        private readonly string path;
        public DiskFolder TempFolder;

        public ZipArchive(string path)
        {
            this.path = path;
            Zip = File.Exists(path) ? ZipFile.Read(path) : new ZipFile();
            Archive = this;
        }

        // applies to what is added from now on
        public string Password { set { Zip.Password = value; } }
        public bool Stored { set { Zip.CompressionLevel = value ? CompressionLevel.None : CompressionLevel.Default; } }
        public string Comment { set { Zip.Comment = value; } }

        internal void Changed(FileSystemEvents events, object userData)
        {
            if (Batches > 0)
                return;
            bool madeTemp = TempFolder != null && !Directory.Exists(TempFolder.FullName);
            if (TempFolder != null)
                Zip.TempFileFolder = Directory.CreateDirectory(TempFolder.FullName).FullName;
            EventHandler<SaveProgressEventArgs> progress = (s, e) =>
            {
                if (e.EventType == ZipProgressEventType.Saving_AfterWriteEntry && events != null)
                    e.Cancel = !events.OnProgress(userData, e.EntriesSaved, e.EntriesTotal);
            };
            Zip.SaveProgress += progress;
            try
            {
                Zip.Save(path);
            }
            finally
            {
                Zip.SaveProgress -= progress;
                if (madeTemp)
                    Directory.Delete(TempFolder.FullName, true);
            }
        }
    }

    public class AutoBatchUpdate : IDisposable
    {
        private readonly ZipArchive archive;
        private readonly FileSystemEvents events;
        private readonly object userData;

        public AutoBatchUpdate(ZipArchive archive, FileSystemEvents events, object userData)
        {
            this.archive = archive;
            this.events = events;
            this.userData = userData;
            archive.Batches++;
        }

        public void Dispose()
        {
            archive.Batches--;
            archive.Changed(events, userData);
        }
    }
}
