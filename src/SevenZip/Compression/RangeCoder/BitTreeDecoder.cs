/*
 * Decodes a symbol of NumBitLevels bits by walking a binary tree of adaptive bit models, one model
 * per node, through a range decoder.
 */
namespace SevenZip.Compression.RangeCoder
{
struct BitTreeDecoder
{
	readonly BitDecoder[] Models;
	readonly int NumBitLevels;
	public BitTreeDecoder(int numBitLevels)
	{
		NumBitLevels = numBitLevels;
		Models = new BitDecoder[1 << numBitLevels];
	}
	public void Init()
	{
		for (uint i = 1; i < (1 << NumBitLevels); i++)
			Models[i].Init();
	}
	public uint Decode(Decoder rangeDecoder)
	{
		// Starting at root 1, each decoded bit is appended to m. With 3 levels and bits 1,0,1, m
		// goes 1, 3, 6, 13, and 13 - 8 gives 5.
		uint m = 1;
		for (int bitIndex = NumBitLevels; bitIndex > 0; bitIndex--)
			m = (m << 1) + Models[m].Decode(rangeDecoder);
		return m - ((uint)1 << NumBitLevels);
	}
	public uint ReverseDecode(Decoder rangeDecoder)
	{
		uint m = 1;
		uint symbol = 0;
		// This is the same walk, but the first decoded bit becomes the least significant bit of
		// the symbol.
		for (int bitIndex = 0; bitIndex < NumBitLevels; bitIndex++)
		{
			uint bit = Models[m].Decode(rangeDecoder);
			m <<= 1;
			m += bit;
			symbol |= (bit << bitIndex);
		}
		return symbol;
	}
	public static uint ReverseDecode(BitDecoder[] Models, uint startIndex,
		Decoder rangeDecoder, int NumBitLevels)
	{
		uint m = 1;
		uint symbol = 0;
		for (int bitIndex = 0; bitIndex < NumBitLevels; bitIndex++)
		{
			uint bit = Models[startIndex + m].Decode(rangeDecoder);
			m <<= 1;
			m += bit;
			symbol |= (bit << bitIndex);
		}
		return symbol;
	}
}

}
