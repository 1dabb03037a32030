/*
 * Takes the backup folder's name, "Backup", from the enum member's name via ToString.
 */
namespace Act.Framework.Synchronization
{
    internal class SynchronizationManager
    {
        internal static readonly string BACKUPFOLDER = Utils.SupplementalFileType.Backup.ToString();
    }
}
