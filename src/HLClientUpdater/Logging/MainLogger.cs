/*
 * Process-wide log writer. Init opens update.log in the working directory, truncating any earlier
 * content. WriteLine then formats, writes and flushes each message under a lock. If Init fails,
 * both fields stay null and every later WriteLine is silently dropped.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace HLClientUpdater.Logging
{
    public static class MainLogger
    {
        public static StreamWriter LogFile;
        public static FileStream LogStream;

        public static void Init()
        {
            try
            {
                // FileShare.Read lets other processes read the log while this process holds it
                // open for writing.
                LogStream = new FileStream("update.log", FileMode.Create, FileAccess.Write, FileShare.Read);
                LogFile = new StreamWriter(LogStream);
            }
            catch (Exception)
            {
                LogFile = null;
                LogStream = null;
            }
            
        }

        // Safe write
        public static void WriteLine(string format, params Object[] args)
        {
            // Messages sent before Init, or after a failed Init, are discarded without error.
            if (LogFile == null)
                return;
            string msg = String.Format(format, args);
            // The lock serializes writers from different threads, and Flush pushes each line to
            // the file before the call returns.
            lock (LogFile)
            {
                LogFile.WriteLine(msg);
                LogFile.Flush();
            }
        }
    }
}
