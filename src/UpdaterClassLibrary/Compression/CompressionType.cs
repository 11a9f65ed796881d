/*
 * Byte-sized tags for how a payload is stored: None, LzmaC or LzmaCS.
 */
namespace UpdaterClassLibrary.Compression
{
    public enum CompressionType : byte
    {
        None = 0,
        LzmaC = 1,
        LzmaCS = 2
    }
}
