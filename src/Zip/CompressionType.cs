/*
 * Chooses whether archive entries are stored uncompressed or compressed normally.
 */
namespace Act.Framework.Zip
{
    internal enum CompressionType
    {
        Store,
        Normal
    }
}
