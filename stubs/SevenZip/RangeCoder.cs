// Stand-in for the LZMA SDK's range decoder (SevenZip.Compression.RangeCoder.Decoder and
// BitDecoder), which no registry serves: the members BitTreeDecoder calls, decoding one bit
// against an adaptive 11-bit probability.
namespace SevenZip.Compression.RangeCoder
{
    public class Decoder
    {
        public const uint kTopValue = 1 << 24;
        public uint Range;
        public uint Code;
        public System.IO.Stream Stream;

        public void Init(System.IO.Stream stream)
        {
            Stream = stream;
            Code = 0;
            Range = 0xFFFFFFFF;
            for (int i = 0; i < 5; i++)
                Code = (Code << 8) | (byte)Stream.ReadByte();
        }
    }

    struct BitDecoder
    {
        const int kNumBitModelTotalBits = 11;
        const uint kBitModelTotal = 1 << kNumBitModelTotalBits;
        const int kNumMoveBits = 5;

        uint Prob;

        public void Init() { Prob = kBitModelTotal >> 1; }

        public uint Decode(Decoder rangeDecoder)
        {
            uint bound = (rangeDecoder.Range >> kNumBitModelTotalBits) * Prob;
            uint bit;
            if (rangeDecoder.Code < bound)
            {
                rangeDecoder.Range = bound;
                Prob += (kBitModelTotal - Prob) >> kNumMoveBits;
                bit = 0;
            }
            else
            {
                rangeDecoder.Range -= bound;
                rangeDecoder.Code -= bound;
                Prob -= Prob >> kNumMoveBits;
                bit = 1;
            }
            if (rangeDecoder.Range < Decoder.kTopValue)
            {
                rangeDecoder.Code = (rangeDecoder.Code << 8) | (byte)rangeDecoder.Stream.ReadByte();
                rangeDecoder.Range <<= 8;
            }
            return bit;
        }
    }
}
