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
			long streamSize = inStream.Length - inStream.Position;
			long blocksCount = streamSize / BLOCK_SIZE;
			int restCount = (int)(streamSize - BLOCK_SIZE * blocksCount);
			byte[] buffer = new byte[BLOCK_SIZE];
			int got, read;
			// A Read may return fewer bytes than asked, so each block is read until it is full.
			for (int x = 0; x < blocksCount; x++)
			{
				for (got = 0; (got < BLOCK_SIZE) && ((read = inStream.Read(buffer, got, BLOCK_SIZE - got)) > 0); got += read) { }
				outStream.Write(buffer, 0, got);
			}
			for (got = 0; (got < restCount) && ((read = inStream.Read(buffer, got, restCount - got)) > 0); got += read) { }
			outStream.Write(buffer, 0, got);
		}
	}
}
