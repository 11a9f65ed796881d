namespace SevenZip
{
	/// <summary>
	/// Size arguments are -1 when unknown, so callers cannot rely on them being positive.
	/// </summary>
	public interface ICodeProgress
	{
		/// <summary>
		/// Callback progress.
		/// </summary>
		/// <param name="inSize">
		/// Input size. -1 if unknown.
		/// </param>
		/// <param name="outSize">
		/// Output size. -1 if unknown.
		/// </param>
        void SetProgress(long inSize, long outSize);
	};

	public interface ICoder
	{
		/// <summary>
		/// Codes streams.
		/// </summary>
		/// <param name="inStream">
		/// input Stream.
		/// </param>
		/// <param name="outStream">
		/// output Stream.
		/// </param>
		/// <param name="inSize">
		/// input Size. -1 if unknown.
		/// </param>
		/// <param name="outSize">
		/// output Size. -1 if unknown.
		/// </param>
		/// <param name="progress">
		/// callback progress reference.
		/// </param>
        void Code(System.IO.Stream inStream, System.IO.Stream outStream,
            long inSize, long outSize, ICodeProgress progress);
	};

	/// <summary>
	/// Provides the fields that represent properties idenitifiers for compressing.
	/// </summary>
	public enum CoderPropID
	{
        /// <summary>
        /// Members without a value follow the previous one. For example, UsedMemorySize is 0x401,
        /// Order is 0x402 and LitPosBits is 0x442.
        /// </summary>
        DictionarySize = 0x400,
		UsedMemorySize,
		Order,
		PosStateBits = 0x440,
		LitContextBits,
		LitPosBits,
		NumFastBytes = 0x450,
		MatchFinder,
        NumPasses = 0x460,
        Algorithm = 0x470,
        MultiThread = 0x480,
		EndMarker = 0x490
	}


	/// <summary>
	/// Provides the property value passed to the encreasing method.
	/// </summary>
	public interface ISetCoderProperties
	{
		/// <summary>
		/// propIDs and properties are parallel arrays, matched by index.
		/// </summary>
		void SetCoderProperties(CoderPropID[] propIDs, object[] properties);
	};
	/// <summary>
	/// Provides the property value passed to the decoder.
	/// </summary>
	public interface ISetDecoderProperties
	{
		void SetDecoderProperties(byte[] properties);
	}

	public interface IWriteCoderProperties
	{
		void WriteCoderProperties(System.IO.Stream outStream);
	}
}
