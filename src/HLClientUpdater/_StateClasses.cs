/*
 * Small holders: one for an error message built with String.Format, and one for extraction flags
 * and byte counters whose flags are volatile for cross-thread polling.
 */
using System;

namespace HLClientUpdater
{
    public class ErrorReport
    {
        public string ErrorMessage;
        public ErrorReport(string fmt, params object[] args)
        {
            ErrorMessage = String.Format(fmt, args);
        }
    }

    public class ExtractingState
    {
        public volatile bool BState = false;
        public volatile bool Active = false;
        public ulong BytesExtracted = 0;
        public ulong CurBytesProcessed = 0;
    }
}
