/*
 * Wraps HttpWebRequest for plain GET downloads and turns every request failure into a null result
 * instead of an exception. GetWebResponse opens the request; the other two methods build on it.
 * GetContentsInBuffer reads the body into an array sized from the announced Content-Length.
 * GetCopiedStreamContent copies a body of any length into memory. Both close the network response
 * before returning, so callers never own the connection.
 */
using System;
using System.IO;
using System.Net;
using UpdaterClassLibrary.Helpers;

namespace HLClientUpdater.Http
{
    class HttpGetFile
    {
        public static WebResponse GetWebResponse(string RequestUri, bool CheckContentLength)
        {
            var req = WebRequest.Create(RequestUri) as HttpWebRequest;
            if (req == null)
                return null;

            // The timeout is in milliseconds, so a server that does not answer within 5 seconds
            // gives null.
            req.Timeout = 5000;
            req.UserAgent = "Mozilla/5.0 (Windows; U; Windows NT 5.1; ru; rv:1.9.1) Gecko/20090624 Firefox/3.5";

            WebResponse result;
            try
            {
                result = req.GetResponse();
            }
            catch (WebException)
            {
                // HttpWebRequest also raises WebException for non-success status codes such as
                // 404, so those responses come back as null too.
                return null;
            }

            // ContentLength is -1 when the server sends no length. With the check on, both an
            // unknown length and an empty body are rejected.
            if (CheckContentLength && (result.ContentLength <= 0))
            {
                result.Close();
                return null;
            }

            return result;
        }

        public static byte[] GetContentsInBuffer(string RequestUri)
        {
            var response = GetWebResponse(RequestUri, true);
            if (response == null)
                return null;

            // The buffer is sized from the announced length, which the check in GetWebResponse
            // guarantees is at least 1.
            byte[] bytes = new byte[response.ContentLength];
            Stream respStream = response.GetResponseStream();
            int total = 0;
            int read;
            // One Read may return fewer bytes than asked, so reading repeats until the buffer is
            // full or the stream ends; a body shorter than its announced length gives null.
            try
            {
                while (total < bytes.Length && (read = respStream.Read(bytes, total, bytes.Length - total)) > 0)
                    total += read;
            }
            finally
            {
                response.Close();
            }

            return (total == bytes.Length) ? bytes : null;
        }

        public Stream GetCopiedStreamContent(string RequestUrl)
        {
            var response = GetWebResponse(RequestUrl, false);
            if (response == null)
                return null;

            Stream respStream = null;
            try
            {
                respStream = response.GetResponseStream();
            }
            catch (Exception)
            {
                response.Close();
                return null;
            }

            if (respStream == null)
            {
                response.Close();
                return null;
            }

            // The body is copied into memory so the network response can be closed here. Position
            // is reset to 0 so the caller reads from the start.
            MemoryStream result = new MemoryStream();
            StreamHelper.CopyStream(respStream, result);
            result.Position = 0;

            respStream.Close();
            response.Close();

            return result;
        }
    }
}
