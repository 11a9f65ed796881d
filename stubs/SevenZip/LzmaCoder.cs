// Stand-in for the LZMA SDK's coder classes (SevenZip.Compression.LZMA.Encoder and Decoder),
// which no registry serves. Only the members LzmaCSHelper calls; the LZMA work itself is handed
// on to SharpCompress's LzmaStream.
using System;
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace SevenZip.Compression.LZMA
{
    public class Encoder : ICoder, ISetCoderProperties, IWriteCoderProperties
    {
        private LzmaEncoderProperties _properties = new LzmaEncoderProperties();

        /// <summary>
        /// Algorithm, MatchFinder, PosStateBits and the literal bit settings are skipped here,
        /// while the LZMA SDK's encoder applies them.
        /// </summary>
        public void SetCoderProperties(CoderPropID[] propIDs, object[] properties)
        {
            int dictionary = 1 << 20, numFastBytes = 32;
            bool eos = false;
            for (int i = 0; i < propIDs.Length; i++)
            {
                if (propIDs[i] == CoderPropID.DictionarySize) dictionary = (int)properties[i];
                else if (propIDs[i] == CoderPropID.NumFastBytes) numFastBytes = (int)properties[i];
                else if (propIDs[i] == CoderPropID.EndMarker) eos = (bool)properties[i];
            }
            _properties = new LzmaEncoderProperties(eos, dictionary, numFastBytes);
        }

        public void WriteCoderProperties(Stream outStream)
        {
            byte[] props = new LzmaStream(_properties, false, Stream.Null).Properties;
            outStream.Write(props, 0, props.Length);
        }

        /// <summary>
        /// Progress is ignored here; the SDK's encoder reports through it when one is given.
        /// </summary>
        public void Code(Stream inStream, Stream outStream, long inSize, long outSize, ICodeProgress progress)
        {
            var lzma = new LzmaStream(_properties, false, outStream);
            inStream.CopyTo(lzma);
            lzma.Close();
        }
    }

    public class Decoder : ICoder, ISetDecoderProperties
    {
        private byte[] _properties;

        public void SetDecoderProperties(byte[] properties)
        {
            if (properties.Length < 5)
                throw new InvalidParamException();
            _properties = properties;
        }

        /// <summary>
        /// outSize may be -1 when the unpacked size is unknown.
        /// </summary>
        public void Code(Stream inStream, Stream outStream, long inSize, long outSize, ICodeProgress progress)
        {
            var lzma = new LzmaStream(_properties, inStream, inSize, outSize);
            lzma.CopyTo(outStream);
            if (outSize >= 0 && lzma.Position != outSize)
                throw new DataErrorException();
        }
    }
}
