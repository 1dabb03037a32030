using System.IO;
using System.Text;
using Xceed.FileSystem;
using Xceed.Zip;

namespace Act.Framework.Zip
{
    internal static class ZipManager
    {
        // Opens or creates the archive; what is added to it is encrypted with the password unless it is null.
        internal static ZipArchive GetArchive(string zipFile, string password)
        {
            return new ZipArchive(zipFile) { Password = password };
        }

        internal static void SetCompressionLevel(ZipArchive archive, CompressionType type)
        {
            archive.Stored = type == CompressionType.Store;
        }

        internal static void SetComment(ZipArchive archive, string comment)
        {
            archive.Comment = comment;
        }

        // Adds an entry holding text, in the folder (the archive's root when null), as UTF-16 when unicode, else UTF-8.
        internal static void AddFileString(ZipArchive archive, string text, string entryName, AbstractFolder folder, ZipProgressEvents zpe, bool unicode, string comment)
        {
            var data = (unicode ? Encoding.Unicode : Encoding.UTF8).GetBytes(text);
            (folder ?? archive).CreateFile(entryName, data, comment, true, zpe?.ZipEvents, zpe?.ZipEventsArgument);
        }

        // Copies a disk folder's files and subfolders, all levels, into the zipped folder.
        internal static void CopyFolderStructures(DiskFolder source, AbstractFolder destination, ZipProgressEvents zpe, bool replaceExisting)
        {
            foreach (var file in Directory.GetFiles(source.FullName))
                new DiskFile(file).CopyTo(zpe.ZipEvents, zpe.ZipEventsArgument, destination, replaceExisting);
            foreach (var folder in Directory.GetDirectories(source.FullName))
                CopyFolderStructures(new DiskFolder(folder), destination.CreateFolder(Path.GetFileName(folder)), zpe, replaceExisting);
        }
    }
}
