/*
 * Compression methods, each stored as a single byte, with None as 0.
 */
namespace UpdatesClassLibrary.Compression
{
    public enum CompressionType : byte
    {
        None,
        LzmaC,
        LzmaCS
    }
}
