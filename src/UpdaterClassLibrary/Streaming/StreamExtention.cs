using System.IO;

namespace UpdaterClassLibrary.Streaming
{
	public static class StreamExtention
	{
		public const int BLOCK_SIZE = 1024;
		/// <summary>
		/// Copies from the current position to the end, in 1024-byte blocks. inStream must support
		/// Length. Example: 2500 bytes gives 2 blocks plus a remainder of 452.
		/// </summary>
		public static void WriteTo(Stream inStream, Stream outStream)
		{
			long streamSize = (long)(inStream.Length - inStream.Position);
			long blocksCount = streamSize / (long)1024;
			int restCount = (int)(streamSize - 1024 * blocksCount);
			byte[] buffer = new byte[BLOCK_SIZE];
			for (int x = 0; x < blocksCount; x++)
			{
				inStream.Read(buffer, 0, BLOCK_SIZE);
				outStream.Write(buffer, 0, BLOCK_SIZE);
			}
			inStream.Read(buffer, 0, restCount);
			outStream.Write(buffer, 0, restCount);
		}
	}
}
