/*
 * Frames data with a one-byte compression-type header. Compress writes that byte for every type
 * except None and then the data. Decompress reads the first byte as the type and then either
 * copies the rest, streams it through the LzmaC helper, or decodes it with the managed LZMA coder.
 * Coder errors are rethrown with the original exception as the inner exception.
 */
using System;
using System.IO;

using UpdaterClassLibrary.Helpers;
using UpdaterClassLibrary.Compression.LzmaC;

namespace UpdaterClassLibrary.Compression
{
	public static class CompressionHelper
	{
		public static void Compress(Stream inStream, Stream outStream, CompressionType compressionType)
		{
			if (compressionType != CompressionType.None)
				outStream.WriteByte((byte)compressionType);
			switch (compressionType)
			{
				case CompressionType.None:
					StreamHelper.CopyStream(inStream, outStream);
					break;
				case CompressionType.LzmaC:
					break;
				case CompressionType.LzmaCS:
					try
					{
						SevenZip.Compression.LZMA.LzmaCSHelper.Encode(inStream, outStream, null);
					}
					catch (Exception e)
					{
						throw new Exception("Compression error.", e);
					}
					break;
				default:
					throw new Exception("Compression type is not supported.");
			}
		}

		public static void Decompress(Stream inStream, Stream outStream)
		{
			// An empty input has no type byte and is rejected.
			int t = inStream.ReadByte();
			if (t == -1)
				throw new Exception("Can't determine compression type.");
			CompressionType compressionType = (CompressionType)(byte)t;
			switch (compressionType)
			{
				case CompressionType.None:
					StreamHelper.CopyStream(inStream, outStream);
					break;
				case CompressionType.LzmaC:
					// Input is fed to the helper in 8192-byte chunks until it runs out or a call
					// fails, and the whole output is then taken from the helper's buffer at once.
					// Free runs on both failure paths and on success, so the helper's stream state
					// is always released.
					byte[] inBuffer = new byte[8192];
					int inLen = inStream.Read(inBuffer, 0, 8192);
					bool success = LzmaCHelper.DecompressionStream_Init(1, null);
					while (success && (inLen > 0))
					{
						success = LzmaCHelper.DecompressionStream_Write(inBuffer, inLen);
						inLen = inStream.Read(inBuffer, 0, 8192);
					}
					if (success)
						success = LzmaCHelper.DecompressionStream_Finish();
					if (!success)
					{
						LzmaCHelper.DecompressionStream_Free();
						throw new Exception("Stream Decompression Errror");
					}
					int outLen = LzmaCHelper.DecompressionStream_GetOutBufferLen();
					if (outLen <= 0)
					{
						LzmaCHelper.DecompressionStream_Free();
						throw new Exception("Stream Decompression Errror");
					}
					byte[] outBuffer = new byte[outLen];
					LzmaCHelper.DecompressionStream_GetOutBuffer(outBuffer, 0, outLen);
					outStream.Write(outBuffer, 0, outLen);
					// The output stream is rewound after the write, so it must support seeking,
					// and the result can be read from the start.
					outStream.Seek(0, SeekOrigin.Begin);
					LzmaCHelper.DecompressionStream_Free();
					break;
				case CompressionType.LzmaCS:
					try
					{
						SevenZip.Compression.LZMA.LzmaCSHelper.Decode(inStream, outStream, null);
					}
					catch (Exception e)
					{
						throw new Exception("Decompression error.", e);
					}
					break;
				default:
					throw new Exception("Compression type is not supported.");
			}
		}

	}
}
