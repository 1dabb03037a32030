/*
 * Runs RDBPackager on a locker file that describes a throwaway remote database, then checks the
 * zip it writes using DotNetZip. Package lays out the files and writes the locker, and each fact
 * then asserts on the archive, on the locker's removal or on a false result. xUnit builds and
 * disposes a fresh instance per fact, so each fact gets its own root.
 */
using Ionic.Zip;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Act.Framework.SyncCreation.Elevator.Tests
{
    public class RDBPackagerTests : IDisposable
    {
        /// <summary>
        /// Given as the password, this value is expected to leave every entry unencrypted and to
        /// keep the password-protected entry out.
        /// </summary>
        private const string NOPASSWORD = "125585E6-80C2-4836-8897-619407FD3FBF";
        private readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        private string Locker => Path.Combine(root, "DBRemoteLocker");
        private string ZipPath => Path.Combine(root, "child.zip");

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        // Lays out a remote database (data and log file, datastore folders Docs with a subfolder and
        // Attachments with a file that is not listed) and writes its locker file as the application does.
        private bool Package(string password, bool withDataFile = true)
        {
            string temp = Directory.CreateDirectory(Path.Combine(root, "temp")).FullName;
            // Creating ds/Docs/Sub makes ds/Docs too; Parent yields that Docs folder, which holds
            // one subfolder.
            string docs = Directory.CreateDirectory(Path.Combine(root, "ds", "Docs", "Sub")).Parent.FullName;
            string attachments = Directory.CreateDirectory(Path.Combine(root, "ds", "Attachments")).FullName;
            if (withDataFile)
                File.WriteAllText(Path.Combine(temp, "CHILD.ADF"), "data");
            File.WriteAllText(Path.Combine(temp, "CHILD.ALF"), "log");
            File.WriteAllText(Path.Combine(docs, "Sub", "note.txt"), "note");
            // Only a.txt and b.txt are listed in the locker, so unlisted.txt must stay out of the
            // archive.
            var supplementalFiles = new[] { "a.txt", "b.txt", "unlisted.txt" }.Select(n => Path.Combine(attachments, n)).ToArray();
            foreach (var file in supplementalFiles)
                File.WriteAllText(file, file);
            using (var writer = new BinaryWriter(File.Create(Locker)))
            {
                // Eight length-prefixed strings: the zip path, the password, the text sought in
                // the remote-database entry, the base name of the .ADF and .ALF files, their
                // folder, the attachments folder, the folder list read back verbatim, and both
                // datastore paths on separate lines.
                foreach (var s in new[] { ZipPath, password, "Child Database", "CHILD", temp, attachments, "Docs|Attachments", docs + Environment.NewLine + attachments })
                    writer.Write(s);
                // A four-byte count of listed supplemental file paths, followed by exactly that
                // many paths.
                writer.Write(2);
                writer.Write(supplementalFiles[0]);
                writer.Write(supplementalFiles[1]);
            }
            // Disposing the writer first flushes and closes the locker, so the packager sees every
            // byte and can delete the file.
            return new RDBPackager().PackageRemoteDatabase(Locker);
        }

        private static string Text(ZipEntry entry, string password)
        {
            var stream = new MemoryStream();
            entry.ExtractWithPassword(stream, password);
            // Decoding as UTF-16 matches text added by ZipManager.AddFileString with unicode set.
            return Encoding.Unicode.GetString(stream.ToArray());
        }

        [Fact]
        public void PackagesTheRemoteDatabaseIntoOneEncryptedArchive()
        {
            Assert.True(Package("secret"));
            Assert.False(File.Exists(Locker));
            using (var zip = ZipFile.Read(ZipPath))
            {
                // The sequences are compared element by element, so entry order matters; folders
                // appear as names ending in a slash.
                Assert.Equal(new[] { RDBPackager.RDBPASSWORDPROTECTEDENTRY, RDBPackager.REMOTEDBENTRY, RDBPackager.UNICODEFILE, RDBPackager.REMOTEDBDATASTOREFOLDERS,
                    "Backup/", "Backup/CHILD.ADF", "Backup/CHILD.ALF", "Docs/", "Docs/Sub/", "Docs/Sub/note.txt", "Attachments/", "Attachments/a.txt", "Attachments/b.txt" },
                    zip.Entries.Select(e => e.FileName));
                Assert.Contains("Child Database", Text(zip[RDBPackager.REMOTEDBENTRY], "secret"));
                Assert.Equal("Docs|Attachments", Text(zip[RDBPackager.REMOTEDBDATASTOREFOLDERS], "secret"));
                // The remote-database entry is expected to be stored uncompressed, while the
                // backed-up data file is deflated.
                Assert.Equal(CompressionMethod.None, zip[RDBPackager.REMOTEDBENTRY].CompressionMethod);
                Assert.Equal(CompressionMethod.Deflate, zip["Backup/CHILD.ADF"].CompressionMethod);
                Assert.All(zip.Entries.Where(e => !e.IsDirectory), e => Assert.True(e.UsesEncryption));
                Assert.Throws<BadPasswordException>(() => zip["Backup/CHILD.ADF"].Extract(new MemoryStream()));
                Assert.Throws<BadPasswordException>(() => Text(zip["Attachments/a.txt"], "wrong"));
            }
        }

        [Fact]
        public void TheNoPasswordValueLeavesTheArchiveOpen()
        {
            Assert.True(Package(NOPASSWORD));
            using (var zip = ZipFile.Read(ZipPath))
            {
                Assert.Null(zip[RDBPackager.RDBPASSWORDPROTECTEDENTRY]);
                Assert.All(zip.Entries, e => Assert.False(e.UsesEncryption));
                Assert.Contains("Child Database", Text(zip[RDBPackager.REMOTEDBENTRY], null));
            }
        }

        [Fact]
        public void AMissingDataFileFailsAndStillRemovesTheLocker()
        {
            Assert.False(Package("secret", withDataFile: false));
            Assert.False(File.Exists(Locker));
        }

        [Fact]
        public void AMissingLockerFileFailsWithoutThrowing()
        {
            // With no locker written here, both the direct call and the program started with the
            // locker path must fail.
            Assert.False(new RDBPackager().PackageRemoteDatabase(Locker));
            using (var program = Process.Start(new ProcessStartInfo(typeof(RDBPackager).Assembly.Location, Locker) { UseShellExecute = false }))
            {
                program.WaitForExit();
                Assert.Equal(1, program.ExitCode);
            }
        }
    }
}
