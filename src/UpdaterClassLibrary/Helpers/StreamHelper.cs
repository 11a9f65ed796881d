/*
 * Copies one stream into another in 4096-byte chunks, starting from the current positions, until
 * Read returns zero; neither stream is rewound or closed.
 */
using System.IO;

namespace UpdaterClassLibrary.Helpers
{
    public class StreamHelper
    {
        public static void CopyStream(Stream inStream, Stream outStream)
        {
            byte[] b = new byte[4096];

            int readed = inStream.Read(b, 0, 4096);
            while (readed>0)
            {
                outStream.Write(b, 0, readed);
                readed = inStream.Read(b, 0, 4096);
            }
        }
    }
}
