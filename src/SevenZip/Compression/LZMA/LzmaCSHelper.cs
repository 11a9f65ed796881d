/*
 * Wraps the LZMA encoder and decoder with a fixed container layout: five coder property bytes,
 * then the uncompressed length as eight little-endian bytes, then the compressed data. Encode
 * takes all coder settings from static arrays, and Decode reads the same header back to size its
 * output.
 */
using System;
using System.Text;
using System.IO;

namespace SevenZip.Compression.LZMA
{
    public class LzmaCSHelper
    {
        /// <summary>
        /// 1 &lt;&lt; 23 gives an 8 MiB dictionary.
        /// </summary>
        private const int dictionary = 1 << 23;
        private const string mf = "bt4";
        /// <summary>
        /// No end marker is written, so Decode depends on the stored length to know where the
        /// output stops.
        /// </summary>
        private const bool eos = false;
        /// <summary>
        /// Order matters: each ID pairs with the value at the same index in encodeProperties.
        /// </summary>
        private static readonly CoderPropID[] propIDs =
		{
			CoderPropID.DictionarySize, CoderPropID.PosStateBits,
			CoderPropID.LitContextBits, CoderPropID.LitPosBits,
			CoderPropID.Algorithm,
			CoderPropID.NumFastBytes,
			CoderPropID.MatchFinder, CoderPropID.EndMarker
		};

        private const Int32 posStateBits = 2;
        private const Int32 litContextBits = 3;
        private const Int32 litPosBits = 0;
        private const Int32 algorithm = 2;
        private const Int32 numFastBytes = 128;

        private static readonly object[] encodeProperties = { dictionary, posStateBits, litContextBits, litPosBits, algorithm, numFastBytes, mf, eos };

        public static void Encode(Stream inStream, Stream outStream, ICodeProgress progress)
        {
            Encoder encoder = new Encoder();
            encoder.SetCoderProperties(propIDs, encodeProperties);
            encoder.WriteCoderProperties(outStream);
            Int64 fileSize = inStream.Length;
            // Little-endian: a 300-byte input (0x12C) is written as 2C 01 followed by six zero
            // bytes.
            for (int i = 0; i < 8; i++)
                outStream.WriteByte((Byte)(fileSize >> (8 * i)));
            encoder.Code(inStream, outStream, -1, -1, progress);
        }

        public static void Decode(Stream inStream, Stream outStream, ICodeProgress progress)
        {
            byte[] properties = new byte[5];
            if (inStream.Read(properties, 0, 5) != 5)
                throw (new Exception("input .lzma is too short"));
            Decoder decoder = new Decoder();
            decoder.SetDecoderProperties(properties);

            long outSize = 0;
            for (int i = 0; i < 8; i++)
            {
                int v = inStream.ReadByte();
                if (v < 0)
                    throw (new Exception("Can't Read 1"));
                outSize |= ((long)(byte)v) << (8 * i);
            }
            // Everything after the 13-byte header counts as compressed input, so inStream must
            // support Length and Position.
            long compressedSize = inStream.Length - inStream.Position;
            decoder.Code(inStream, outStream, compressedSize, outSize, progress);
        }
    }
}
