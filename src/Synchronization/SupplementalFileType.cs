/*
 * Names kinds of supplemental file; Backup is the only one.
 */
namespace Act.Framework.Synchronization.Utils
{
    internal enum SupplementalFileType
    {
        Backup
    }
}
