/*
 * Contracts for LZ match finding: IInWindowStream exposes a sliding window over an input stream,
 * and IMatchFinder adds buffer creation, match listing into a distances array, and skipping ahead.
 */
namespace SevenZip.Compression.LZ  
{
    interface IInWindowStream
    {
        void SetStream(System.IO.Stream inStream); 
        void Init();
        void ReleaseStream();
        byte GetIndexByte(int index); 
        uint GetMatchLen(int index, uint distance, uint limit);
        uint GetNumAvailableBytes();
    }

    interface IMatchFinder : IInWindowStream
    {
        void Create(uint historySize, uint keepAddBufferBefore, uint matchMaxLen, uint keepAddBufferAfter);
        uint GetMatches(uint[] distances);
        void Skip(uint num);
    }
}
