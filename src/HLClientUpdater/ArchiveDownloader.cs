/*
 * Downloads one archive's inclusive byte range, Start to End, from a list of mirror hostings using
 * asynchronous HTTP range requests, and writes the bytes into a byte array or a temporary file.
 * StartDownload opens the output and calls DownloadNextPart, which finds the block on the current
 * hosting that holds the next needed byte and begins a request. OnRecvResponse checks the response
 * length and starts reading; OnRecvData writes each chunk, then reads again, requests the next
 * block, or finishes. When a mirror fails, the code advances to the next hosting and resumes from
 * the current output position. The result goes into the shared completed or error list under a
 * lock, and Completed is set once the downloader stops.
 */
using System;
using System.Collections.Generic;
using System.Net;
using UpdaterClassLibrary.Updates;
using System.IO;

namespace HLClientUpdater
{
    /// <summary>
    /// One speed measurement for a hosting: bytes per second for a finished block request, or -1
    /// when a request or read failed.
    /// </summary>
    public class HostingQualityReport
    {
        public string HostingName;
        public double Speed;

        public HostingQualityReport(string hstName, double speed)
        {
            this.Speed = speed;
            this.HostingName = hstName;
        }
    }

    public class ArchiveDownloader
    {
        private String logIdent;

        public Archive _archive;
        private HostingCollection _hostList;
        /// <summary>
        /// Counts bytes received for the current block request only; DownloadNextPart resets it to
        /// 0, and OnRecvData compares it with _lastRequestedSize.
        /// </summary>
        private UInt64 _downloadPos;
        /// <summary>
        /// Whole archive length, End - Start + 1; completion is decided by comparing the output
        /// stream position with it.
        /// </summary>
        private UInt64 _downloadSize;
        /// <summary>
        /// Byte count asked of the current block: the rest of that block, capped at what the
        /// archive still needs.
        /// </summary>
        private UInt64 _lastRequestedSize;
        /// <summary>
        /// Copy of _outStream.Position taken after each write, so GetDownloadingPos can report
        /// progress without touching the stream.
        /// </summary>
        private Int64 _outStreamPos;

        /// <summary>
        /// Gets one speed entry per completed block request, and a -1 entry when a request or read
        /// throws or returns an incomplete result.
        /// </summary>
        public List<HostingQualityReport> Reports = new List<HostingQualityReport>();

        /// <summary>
        /// Shared with the owner; every add below happens inside a lock on the list.
        /// </summary>
        private LinkedList<Archive> _completedList;
        private LinkedList<String> _errorList;

        /// <summary>
        /// volatile, so a thread polling this flag sees the write made from a callback thread.
        /// </summary>
        public volatile bool Completed = false;
        public bool NeedToRemove = false;

        private Stream _outStream;

        private HttpWebRequest _httpRequest;
        private Block _currentBlock;

        private HttpWebResponse _dlResponse;
        private Stream _dlStream;

        private byte[] _dlBuffer;

        /// <summary>
        /// Checked at the start of each callback; Deinitialize sets it so that the next callback
        /// closes the connection and stops.
        /// </summary>
        public bool Terminating = false;

        StreamWriter logger = null;

        /// <summary>
        /// The hosting that served the final block is passed to AddRandomFactor together with the
        /// archive size.
        /// </summary>
        HostingGroup _usedHostings;
        /// <summary>
        /// Set just before each request begins, so the measured speed includes connection and
        /// response time as well as the transfer.
        /// </summary>
        DateTime _startDlTime;

        public ArchiveDownloader(Archive arc, HostingCollection hosts, LinkedList<Archive> complList, LinkedList<String> errList, StreamWriter Logger, String LogIdent, HostingGroup UsedHostings)
        {
            _archive = arc;

            // Works on a separate collection filled from hosts, so moving the current hosting with
            // GetNextPkgHosting changes this object and not hosts.
            _hostList = new HostingCollection();
            _hostList.CopyPkgDataFrom(hosts);

            _completedList = complList;
            _errorList = errList;

            // Clears any earlier result; StartDownload then sets only one of these, depending on
            // the archive size.
            _archive.DownloadedData = null;
            _archive.DownloadedFile = null;

            // 65536-byte read buffer, reused for every BeginRead.
            _dlBuffer = new byte[0x10000];
            logger = Logger;
            logIdent = LogIdent;
            _outStreamPos = 0;
            _usedHostings = UsedHostings;
        }

        /// <summary>
        /// Prefixes logIdent and locks the writer, so that concurrent callers using the same logger
        /// do not interleave lines; each line is flushed.
        /// </summary>
        private void Log(String format, params Object[] args)
        {
            if (logger == null)
                return;

            String msg = "["+logIdent+"]: " + String.Format(format, args);

            lock (logger)
            {
                logger.WriteLine(msg);
                logger.Flush();
            }
        }

        public bool StartDownload()
        {
            // Inclusive range: Start 1000 and End 4999 give 4000 bytes.
            _downloadSize = _archive.End - _archive.Start + 1;

            // Archives over 10485760 bytes (10 MiB) go to a temporary file under _tmp; smaller
            // ones go to an exact-size array wrapped in a MemoryStream, which cannot grow past it.
            if (_downloadSize > 10485760)
            {
                String tempFileName = "_tmp\\arc." + Path.GetFileName(_archive.Name); 

                try
                {
                    _outStream = new FileStream(tempFileName, FileMode.Create);
                }
                catch (Exception)
                {
                    lock (_errorList)
                    {
                        _errorList.AddLast("Failed to create temporary file.");
                    }
                    FreeResources();
                    Completed = true;
                    return false;
                }

                _archive.DownloadedFile = tempFileName;
            }
            else
            {
                _archive.DownloadedData = new Byte[_downloadSize];
                _outStream = new MemoryStream(_archive.DownloadedData);
            }

            _outStreamPos = 0;

            Log("Starting downloading of archive '{0}'", _archive.Name);
            Log("Dumping available hostings: ");

            // Lists the hostings from a copy, because stepping with GetNextPkgHosting on _hostList
            // would move its current hosting before the first request.
            HostingCollection hs = new HostingCollection();
            hs.CopyPkgDataFrom(_hostList);

            var h = hs.GetCurrentPkgHosting();

            while (h != null)
            {
                Log("\t Name: '{0}'; RF: {1}", h.Name, h.RandomFactor);
                h = hs.GetNextPkgHosting();
            }

            // The return value says only that the first request was started; the outcome is known
            // when Completed becomes true.
            DownloadNextPart();

            return true;
        }

        /// <summary>
        /// Static entry point for BeginRead; the downloader travels as the async state.
        /// </summary>
        public static void CB_OnReceiveData(IAsyncResult res)
        {
            var downloader = res.AsyncState as ArchiveDownloader;

            downloader.OnRecvData(res);
        }

        public void OnRecvData(IAsyncResult res)
        {
            // Closes the open read and stops without adding anything to either shared list.
            if (this.Terminating)
            {
                _dlStream.Close();
                _dlResponse.Close();
                FreeResources();
                Log("got 'Terminating' flag, exiting.");
                Completed = true;
                return;
            }

            // A result that is not complete counts as a mirror failure; the next hosting resumes
            // at the current output position, because nothing from this read was written.
            if (!res.IsCompleted)
            {
                Reports.Add(new HostingQualityReport(_hostList.GetCurrentPkgHosting().Name, -1));
                _dlStream.Close();
                _dlResponse.Close();
                Log("Unexpected stream termination on hosting {0}.", _hostList.GetCurrentPkgHosting().Name);
                
                _hostList.GetNextPkgHosting();
                DownloadNextPart();

                return;
            }

            int numRead;
            try
            {
                numRead = _dlStream.EndRead(res);
            }
            catch (Exception)
            {
                // A dropped or timed-out connection fails this mirror; the rest is asked of the
                // next one.
                Reports.Add(new HostingQualityReport(_hostList.GetCurrentPkgHosting().Name, -1));
                _dlStream.Close();
                _dlResponse.Close();
                Log("Failed to read data from hosting {0}.", _hostList.GetCurrentPkgHosting().Name);

                _hostList.GetNextPkgHosting();
                DownloadNextPart();
                return;
            }
            // A positive count is written straight through to the output, so the output position
            // always equals the bytes accepted so far.
            if (numRead > 0)
            {
                _downloadPos += (UInt32)numRead;
                _outStream.Write(_dlBuffer, 0, numRead);
                _outStreamPos = _outStream.Position;

                // More of this block's range remains, so reading continues on the same connection
                // under a fresh timeout watch.
                if (_downloadPos < _lastRequestedSize)
                {
                    WatchTimeout(_httpRequest, _dlStream.ReadTimeout, _dlStream.BeginRead(_dlBuffer, 0, _dlBuffer.Length, new AsyncCallback(CB_OnReceiveData), this));
                }
                else
                {
                    //produce report
                    TimeSpan dlTime = DateTime.Now - _startDlTime;
                    // Time is clamped to at least 1 ms, so the division below never divides by
                    // zero.
                    int totalTimeMS = (int)(dlTime.Ticks / TimeSpan.TicksPerMillisecond);
                    if (totalTimeMS < 1) totalTimeMS = 1;

                    // Bytes per second: 65536 bytes in 500 ms gives 131072.
                    double spd = (_downloadPos*1000.0)/totalTimeMS;

                    Log("Reporting Speed: size = {0}; time = {1}; spd = {2}", _downloadPos, totalTimeMS, spd);

                    Reports.Add(new HostingQualityReport(_hostList.GetCurrentPkgHosting().Name, spd));

                    // The block covered the rest of the archive, so this hosting is credited and
                    // the archive is queued as completed.
                    if ((ulong)_outStream.Position >= _downloadSize)
                    {
                        
                        FreeResources();
                        _usedHostings.AddRandomFactor(_hostList.GetCurrentPkgHosting(), _downloadSize);
                        Log("Completed successfully.");
                        lock (_completedList)
                        {
                            _completedList.AddLast(_archive);
                        }
                        Completed = true;
                    }
                    else
                    {   
                        // The block ended before the archive did; this response is closed and the
                        // next block is requested, first from the same hosting.
                        _dlStream.Close();
                        _dlResponse.Close();
                        DownloadNextPart();
                    }
                }
            }
            else
            {
                // A zero-byte read before the requested size fails the whole archive instead of
                // trying another hosting.
                lock (_errorList)
                {
                    _errorList.AddLast("Unexpected end of stream in archive " + _archive.Name);
                }
                FreeResources();
                Completed = true;
            }
        }

        /// <summary>
        /// Bytes written to the output so far, across all blocks.
        /// </summary>
        public Int64 GetDownloadingPos()
        {
            return _outStreamPos;

        }

        public void OnRecvResponse(IAsyncResult res)
        {
            // EndGetResponse is still called so that any response can be closed; its errors are
            // ignored.
            if (Terminating)
            {
                try { _httpRequest.EndGetResponse(res).Close(); } catch (Exception) { }
                Log("got 'Terminating' flag, exiting.");
                Completed = true;
                FreeResources();
                return;
            }

            if (!res.IsCompleted)
            {
                Reports.Add(new HostingQualityReport(_hostList.GetCurrentPkgHosting().Name, -1));
                Log("Failed to request data from hosting {0}.", _hostList.GetCurrentPkgHosting().Name);
                
                _hostList.GetNextPkgHosting();
                DownloadNextPart();

                return;
            }

            // Cleared first, so the catch block can tell whether a response was obtained and needs
            // closing.
            _dlResponse = null;

            try
            {
                _dlResponse = _httpRequest.EndGetResponse(res) as HttpWebResponse;
                if (_dlResponse == null)
                    throw new Exception("Failed to get response from host");
            }
            catch (Exception e)
            {
                // A WebException for an HTTP error status can carry a response, and that response
                // must be closed to release the connection.
                if (_dlResponse != null)
                    _dlResponse.Close();
                else if ((e is WebException) && (((WebException)e).Response != null))
                    ((WebException)e).Response.Close();
                Reports.Add(new HostingQualityReport(_hostList.GetCurrentPkgHosting().Name, -1));
                Log("Failed to request data from hosting {0}..", _hostList.GetCurrentPkgHosting().Name);
                
                _hostList.GetNextPkgHosting();
                DownloadNextPart();
                return;
            }

            //verify size
            if (_dlResponse.ContentLength < 0 || _dlResponse.ContentLength != (long)_lastRequestedSize)
            {
                // The server must return exactly the requested range length; an unknown length
                // (-1) or any other size, such as a whole file sent when the range is ignored,
                // moves to the next hosting without a report.
                Log("hosting '{0}': Invalid content size; needed {1}, got {2}", _hostList.GetCurrentPkgHosting().Name, _lastRequestedSize, _dlResponse.ContentLength);
                _dlResponse.Close();

                _hostList.GetNextPkgHosting();
                DownloadNextPart();
                return;
            }

            _dlStream = _dlResponse.GetResponseStream();
            _dlStream.ReadTimeout = 4000;

            if (_dlStream == null)
            {
                Log("Failed to request data from hosting {0}...", _hostList.GetCurrentPkgHosting().Name);
                _dlResponse.Close();

                _hostList.GetNextPkgHosting();
                DownloadNextPart();
                return;
            }

            // Starts the first read; OnRecvData continues the loop from here.
            WatchTimeout(_httpRequest, _dlStream.ReadTimeout, _dlStream.BeginRead(_dlBuffer, 0, _dlBuffer.Length, new AsyncCallback(CB_OnReceiveData), this));
        }

        public static void CB_OnReceiveResponse(IAsyncResult res)
        {
            var downloader = res.AsyncState as ArchiveDownloader;

            downloader.OnRecvResponse(res);
        }

        public void DownloadNextPart()
        {
            
            // Checked first, so a call made after the last byte arrived finishes instead of
            // requesting an empty range.
            if ((ulong)_outStream.Position >= _downloadSize)
            {
                FreeResources();
                Log("Completed successfully.");
                lock (_completedList)
                {
                    _completedList.AddLast(_archive);
                }
                Completed = true;
                return;
            }

            
            Hosting hs = _hostList.GetCurrentPkgHosting();
            // A null hosting, or one without package data, ends the archive as failed.
            if ((hs == null) || (hs.PackageHostingData == null))
            {
                lock (_errorList)
                {
                    _errorList.AddLast("Unable to download archive " + _archive.Name);
                }
                FreeResources();
                Completed = true;
                return;
            }

            PkgHosting h = hs.PackageHostingData;

            // Absolute archive offset of the next needed byte: with Start 1000 and 1500 bytes
            // written, curPos is 2500.
            UInt64 curPos = (UInt64)_outStream.Position + _archive.Start;

            // Only the first block whose inclusive range holds curPos is used.
            foreach(var blk in h.Blocks)
            {
                UInt64 blkEnd = blk.Start + blk.Size-1;

                if ((curPos <= blkEnd) && (curPos >= blk.Start))
                {
                    //this block includes position we need

                    _lastRequestedSize = blkEnd - curPos + 1;
                    // Caps the request at the archive's remainder: in a block at 2000 with Size
                    // 2000 (end 3999) and curPos 2500, the block rest is 1500 and the archive rest
                    // is 4000 - 1500 = 2500, so 1500 is kept.
                    UInt64 limitSize = _archive.End - _archive.Start + 1 - (UInt64)_outStream.Position;
                    if (_lastRequestedSize > limitSize)
                        _lastRequestedSize = limitSize;
                    
                    try
                    {
                        _httpRequest = WebRequest.Create(blk.Url) as HttpWebRequest;
                        if (_httpRequest == null)
                            throw new Exception("Unable to download part of " + blk.Url);
                    }
                    catch (Exception)
                    {
                        lock (_errorList)
                        {
                            _errorList.AddLast("Unable to download part of " + blk.Url);
                        }
                        FreeResources();
                        Completed = true;
                        return;
                    }

                    _currentBlock = blk;
                    _downloadPos = 0;

                    _httpRequest.KeepAlive = true;
                    // NoCacheNoStore makes every range come from the server rather than from a
                    // cache.
                    _httpRequest.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);

                    // Offsets are relative to the block's own URL: curPos 2500 in a block starting
                    // at 2000, with 1500 requested, asks for bytes 500 through 1999.
                    _httpRequest.AddRange((int)(curPos - blk.Start), (int)(curPos + _lastRequestedSize - blk.Start-1));
                    // The 4 second timeout applies to getting the response, and ReadTimeout does
                    // the same for each read; the calls are asynchronous, so WatchTimeout enforces
                    // both.
                    _httpRequest.Timeout = 4000;
                    _httpRequest.UserAgent = "Mozilla/5.0 (Windows; U; Windows NT 5.1; ru; rv:1.9.1) Gecko/20090624 Firefox/3.5";

                    Log("Requesting Data from hosting '{0}'", hs.Name);
                    _startDlTime = DateTime.Now;
                    WatchTimeout(_httpRequest, _httpRequest.Timeout, _httpRequest.BeginGetResponse(new AsyncCallback(CB_OnReceiveResponse), this));

                    // Only one request is outstanding at a time; the callbacks carry on from here.
                    return;
                }
            }

            //didn't find appropriative block
            Log("Error: Unable to download part of archive." +
                "\nHosting :'{0}'\n" +
                " Required Position: {1}\n" +
                "Available blocks are:", h.Name, curPos);

            foreach(var blk in h.Blocks)
            {
                Log("  {0} - {1}\n", blk.Start, blk.Start+blk.Size-1);
            }

            // Tries the same position on the next hosting; when no hosting remains, the archive
            // fails.
            if (_hostList.GetNextPkgHosting() != null)
            {
                Log(" *Will try to download part from another hosting");
                DownloadNextPart();
            }
            else
            {
                lock (_errorList)
                {
                    _errorList.AddLast("Unable to download archive (part missing)" + _archive.Name);
                }
                FreeResources();
                Completed = true;
            }

        }

        /// <summary>
        /// Aborts the request when the call has not completed in time; its callback then fails and
        /// moves to the next mirror. The request and timeout are taken before the call starts,
        /// since a call that completes at once may already have moved on.
        /// </summary>
        private static void WatchTimeout(HttpWebRequest request, int timeout, IAsyncResult res)
        {
            // The wait fires once; if the handle is signalled before the timeout, timedOut is
            // false and nothing is aborted.
            System.Threading.ThreadPool.RegisterWaitForSingleObject(res.AsyncWaitHandle,
                (state, timedOut) => { if (timedOut) request.Abort(); }, null, timeout, true);
        }

        /// <summary>
        /// Only asks for a stop; the next callback performs it and sets Completed, and nothing
        /// happens if the downloader already finished.
        /// </summary>
        public void Deinitialize()
        {
            if (Completed) return;

            Terminating = true;
        }

        /// <summary>
        /// Safe to call more than once, because each member is closed at most once and then nulled;
        /// closing the MemoryStream leaves the DownloadedData array intact.
        /// </summary>
        public void FreeResources()
        {
            if (_dlBuffer != null)
            {
                _dlBuffer = null;
            }

            if (_dlResponse != null)
            {
                _dlResponse.Close();
                _dlResponse = null;
            }
            if (_dlStream != null)
            {
                _dlStream.Close();
                _dlStream = null;
            }
            if (_outStream != null)
            {
                _outStream.Close();
                _outStream = null;
            }
        }


    }
}
