/*
 * Builds a remote database zip package from settings stored in a binary locker file.
 * PackageRemoteDatabase reads the locker values in a fixed order, deletes the locker file whether
 * or not reading succeeded, and passes the values to PackageTheChild. That method opens the
 * archive through ZipManager and writes the manifest entries uncompressed. It then adds the data
 * and log files to a backup folder with normal compression, and stores each datastore folder,
 * putting the supplemental files in place of the attachments folder's contents. Failures are
 * logged to the event log and turned into a false result rather than thrown.
 */
using Act.Framework.Synchronization;
using Act.Framework.Zip;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xceed.FileSystem;
using Xceed.Zip;

namespace Act.Framework.SyncCreation.Elevator
{
    internal class RDBPackager
    {
        private const string DATAFILEEXT = ".ADF";
        private const string LOGFILEEXT = ".ALF";
        private static readonly string BACKUPFOLDER = Synchronization.Utils.SupplementalFileType.Backup.ToString();
        /// <summary>
        /// A locker password that matches this value, ignoring case, is treated as no password.
        /// </summary>
        private const string CRDBNOP = "125585E6-80C2-4836-8897-619407FD3FBF";// this is the password of the no password remote databases. 24 Jan 2020
        /// <summary>
        /// Entry name of the marker, which is written only when a password other than the sentinel
        /// reaches packaging.
        /// </summary>
        internal const string RDBPASSWORDPROTECTEDENTRY = "RDBPasswordProtectedManifest";//will be nonOp if not protected
        internal const string REMOTEDBENTRY = "RemoteDatabaseManifest";
        /// <summary>
        /// One value serves as the entry name, the entry content and the last AddFileString
        /// argument for the same entry.
        /// </summary>
        internal const string UNICODEFILE = "UnicodeManifestFiles";
        internal const string REMOTEDBDATASTOREFOLDERS = "RemoteDBDatastoreFoldersManifest";
        internal const string DATASTORE = "DATASTORE";
        /// <summary>
        /// This name appears only in event log text, and the file actually read is the lockerFile
        /// argument.
        /// </summary>
        private const string DBREMOTELOCKERFILE = "DBRemoteLocker.dbl";

        /// <summary>
        /// Returns true only when the locker file was read in full and PackageTheChild succeeded.
        /// Read errors are logged and give false. The locker file is removed in the finally block,
        /// so a failed run cannot be repeated from the same file.
        /// </summary>
        internal bool PackageRemoteDatabase(string lockerFile)
        {
            EventLog.WriteEntry("ActSyncCreationElevator", $"PackageRemoteDatabase - {lockerFile}", EventLogEntryType.Information);
            bool ok = false;
            try
            {
                string zipFile, password, childDBName, childDBPhysicalName, sharedRemoteDBTempFolder, attachments, folderListManifest, folderPathManifest;
                List<string> supplementalFiles = new List<string>();
                // The file must hold eight length-prefixed strings, in the form
                // BinaryWriter.Write(string) produces, then an Int32 count and that many strings.
                // A shorter file throws an exception, which the outer catch logs.
                using (var reader = new BinaryReader(File.OpenRead(lockerFile)))
                {
                    zipFile = reader.ReadString(); //zipFile
                    password = reader.ReadString(); //password
                    // On a match the password becomes null, and null is then passed to
                    // ZipManager.GetArchive as the archive password.
                    if (string.Compare(password, CRDBNOP, true) == 0)
                        password = null;
                    childDBName = reader.ReadString(); //childDBName
                    childDBPhysicalName = reader.ReadString(); //childDBPhysicalName
                    sharedRemoteDBTempFolder = reader.ReadString(); //sharedRemoteDBTempFolder
                    attachments = reader.ReadString(); //attachments
                    folderListManifest = reader.ReadString(); //folderListManifest
                    folderPathManifest = reader.ReadString(); //folderPathManifest
                    // A count of zero or less skips the loop. A count larger than the number of
                    // strings left throws EndOfStreamException.
                    var supplementalFileCount = reader.ReadInt32();
                    for (var k = 0; k < supplementalFileCount; k++)
                    {
                        supplementalFiles.Add(reader.ReadString());
                    }
                }
                EventLog.WriteEntry("ActSyncCreationElevator", $"Packaging Child From Disk File {DBREMOTELOCKERFILE}", EventLogEntryType.Information);
                ok = PackageTheChild(zipFile, password, childDBName, childDBPhysicalName, sharedRemoteDBTempFolder, attachments, folderListManifest, folderPathManifest, supplementalFiles.ToArray());
                EventLog.WriteEntry("ActSyncCreationElevator", $"The Child Has Been Packaged From Disk File {DBREMOTELOCKERFILE}", EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("ActSyncCreationElevator", $"PackageRemoteDatabaseProblew - {ex.Message} - {lockerFile}", EventLogEntryType.Information);
                EventLog.WriteEntry("ActSyncCreationElevator", $"Attempting to Open {DBREMOTELOCKERFILE}", EventLogEntryType.Information);
            }
            finally
            {
                // Cleanup runs after both success and failure. A delete error is logged and
                // swallowed, so it cannot change the returned value.
                if (!string.IsNullOrEmpty(lockerFile) && File.Exists(lockerFile))
                {
                    try
                    {
                        EventLog.WriteEntry("ActSyncCreationElevator", $"Removing Locker File", EventLogEntryType.Information);
                        File.Delete(lockerFile);
                    }
                    catch (Exception ex)
                    {
                        EventLog.WriteEntry("ActSyncCreationElevator", $"Problem Removing Locker File {ex.Message}", EventLogEntryType.Information);
                    }
                }
            }
            return ok;
        }

        /// <summary>
        /// Builds the archive and returns true only if every step, including the commit of the
        /// batch update, finishes without an exception. Any exception inside the try is logged and
        /// gives false.
        /// </summary>
        private bool PackageTheChild(string zipFile, string password, string childDBName, string childDBPhysicalName, string sharedRemoteDBTempFolder, string attachments, string folderListManifest, string folderPathManifest, string[] supplementalFiles)
        {
            EventLog.WriteEntry("ActSyncCreationElevator", "Packing Begins: " + zipFile, EventLogEntryType.Information);
            bool ok = false;
            ZipArchive archive = null;
            // A new GUID-named folder under the user temp path gives each run its own working
            // folder for the archive.
            string tempPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            ZipProgressEvents zpe = null;
            AbstractFolder sup;
            // For example, a physical name of Sales gives Sales.ADF and Sales.ALF, and both are
            // looked up in sharedRemoteDBTempFolder.
            string dataFile = childDBPhysicalName + DATAFILEEXT;
            string logFile = childDBPhysicalName + LOGFILEEXT;
            string dataFilePath = Path.Combine(sharedRemoteDBTempFolder, dataFile);
            string logFilePath = Path.Combine(sharedRemoteDBTempFolder, logFile);
            // The manifest holds one folder path per line, and blank lines are dropped. Because
            // this runs before the try block, an exception here reaches the catch in
            // PackageRemoteDatabase instead of this method's catch.
            var paths = folderPathManifest.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                EventLog.WriteEntry("ActSyncCreationElevator", "Getting Archive", EventLogEntryType.Information);
                archive = ZipManager.GetArchive(zipFile, password);
                // The manifest entries are stored uncompressed. The level is raised to Normal only
                // for the data and log files and set back to Store for the datastore folders.
                ZipManager.SetCompressionLevel(archive, CompressionType.Store);
                ZipManager.SetComment(archive, "Packaging remote database " + childDBName + " at " + DateTime.UtcNow.ToShortDateString());
                zpe = new ZipProgressEvents(false, null, 0f, 100f);
                archive.TempFolder = new DiskFolder(tempPath);
                // All additions are grouped into a batch that is committed when the using block
                // ends, so errors from that commit are also caught below.
                using (new AutoBatchUpdate(archive, zpe.ZipEvents, zpe.ZipEventsArgument))
                {
                    if (password != null && string.Compare(password, CRDBNOP, true) != 0)
                        ZipManager.AddFileString(archive, "The file is password protected", RDBPASSWORDPROTECTEDENTRY, null, null, true, string.Empty);
                    ZipManager.AddFileString(archive, "RemoteDatabaseManifest:" + childDBName, REMOTEDBENTRY, null, null, true, string.Empty);
                    ZipManager.AddFileString(archive, UNICODEFILE, UNICODEFILE, null, null, true, UNICODEFILE);
                    ZipManager.AddFileString(archive, folderListManifest, REMOTEDBDATASTOREFOLDERS, null, null, true, string.Empty);
                    ZipManager.SetCompressionLevel(archive, CompressionType.Normal);
                    if (!string.IsNullOrEmpty(dataFilePath))
                    {
                        // The data file and the log file go into the same backup folder of the
                        // archive.
                        sup = archive.CreateFolder(SynchronizationManager.BACKUPFOLDER);
                        var df = new DiskFile(dataFilePath);
                        EventLog.WriteEntry("ActSyncCreationElevator", $"Copying Data File - {dataFilePath} ", EventLogEntryType.Information);
                        // The true argument lets the copy replace an entry that already has the
                        // same name.
                        df.CopyTo(zpe.ZipEvents, zpe.ZipEventsArgument, sup, true);
                        EventLog.WriteEntry("ActSyncCreationElevator", $"Copied Data File - {dataFilePath} ", EventLogEntryType.Information);
                    }
                    if (!string.IsNullOrEmpty(logFilePath))
                    {
                        sup = archive.CreateFolder(SynchronizationManager.BACKUPFOLDER);
                        var df = new DiskFile(logFilePath);
                        EventLog.WriteEntry("ActSyncCreationElevator", $"Copying Log File - {logFilePath} ", EventLogEntryType.Information);
                        df.CopyTo(zpe.ZipEvents, zpe.ZipEventsArgument, sup, true);
                        EventLog.WriteEntry("ActSyncCreationElevator", $"Copied Log File - {logFilePath} ", EventLogEntryType.Information);
                    }
                    ZipManager.SetCompressionLevel(archive, CompressionType.Store);
                    foreach (var path in paths)
                    {
                        // Each path becomes a top-level archive folder named by its last segment.
                        // For example, C:\Data\Attachments gives Attachments.
                        var folderName = Path.GetFileName(path);
                        sup = archive.CreateFolder(folderName);
                        // The comparison is case-sensitive. Only a path equal to attachments
                        // receives the supplemental files. Every other path has its whole folder
                        // tree copied.
                        if (string.Compare(path, attachments) != 0)
                        {
                            ZipManager.CopyFolderStructures(new DiskFolder(path), sup, zpe, false);
                        }
                        else
                        {
                            foreach (var file in supplementalFiles)
                            {
                                var supplementalFile = new DiskFile(file);
                                supplementalFile.CopyTo(zpe.ZipEvents, zpe.ZipEventsArgument, sup, true);
                            }
                        }
                    }
                }
                EventLog.WriteEntry("ActSyncCreationElevator", "All Done Well Played", EventLogEntryType.Information);
                // This is reached only after the batch update has been disposed without throwing.
                ok = true;
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("ActSyncCreationElevator", "Packing Problem was: " + ex.Message, EventLogEntryType.Information);
                ok = false;
            }
            return ok;
        }
    }
}
