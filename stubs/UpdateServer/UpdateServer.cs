// Stand-in for the project's update servers, which can't be had here: a small HTTP server on
// 127.0.0.1 serving a data folder, with byte ranges, and answering geoip/geoip.php with the
// request's address and a country from a setting. The mirrors' data lies under mirror/ and is
// served as mirror1/... and mirror2/..., one per sample hosting; --down and --badlength make a
// mirror refuse or send a wrong length, --stall makes one stop halfway through its data for
// StallTime, and --delay makes the mirrors answer late.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace UpdateServer
{
    public class Server
    {
        public const int DefaultPort = 27080;

        public string DataDir;
        public string Country = "RU";
        public HashSet<string> DownMirrors = new HashSet<string>();
        public HashSet<string> BadLengthMirrors = new HashSet<string>();
        public HashSet<string> StalledMirrors = new HashSet<string>();
        public int StallTime = 120000;
        public int MirrorDelay;

        private HttpListener _listener;

        public Server(string dataDir)
        {
            DataDir = dataDir;
        }

        public void Start(int port)
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = _listener.GetContext(); }
                    catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Serve(HttpListenerContext ctx)
        {
            HttpListenerResponse resp = ctx.Response;
            try
            {
                string path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath).TrimStart('/');
                if (path == "geoip/geoip.php")
                {
                    Send(resp, 200, Encoding.ASCII.GetBytes(ctx.Request.RemoteEndPoint.Address + " " + Country), 0, -1);
                    return;
                }

                string mirror = null;
                if (path.StartsWith("mirror1/") || path.StartsWith("mirror2/"))
                {
                    mirror = path.Substring(0, 7);
                    path = "mirror/" + path.Substring(8);
                    if (DownMirrors.Contains(mirror))
                    {
                        resp.Abort();
                        return;
                    }
                    Thread.Sleep(MirrorDelay);
                }

                string file = Path.GetFullPath(Path.Combine(DataDir, path));
                if (!file.StartsWith(Path.GetFullPath(DataDir)) || !File.Exists(file))
                {
                    Send(resp, 404, new byte[0], 0, -1);
                    return;
                }

                byte[] data = File.ReadAllBytes(file);
                long from = 0, to = data.Length - 1;
                string range = ctx.Request.Headers["Range"];
                int status = 200;
                if (range != null && range.StartsWith("bytes="))
                {
                    // Only one range of the form bytes=from- or bytes=from-to is read: a suffix
                    // range such as bytes=-100, or a list of ranges, makes a parse throw and the
                    // connection is aborted, whereas an HTTP server that follows the HTTP/1.1
                    // range rules answers both.
                    string[] r = range.Substring(6).Split('-');
                    from = long.Parse(r[0]);
                    if (r[1] != "") to = Math.Min(long.Parse(r[1]), data.Length - 1);
                    if (from > to)
                    {
                        Send(resp, 416, new byte[0], 0, -1);
                        return;
                    }
                    status = 206;
                    resp.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + data.Length);
                }
                if (mirror != null && BadLengthMirrors.Contains(mirror) && to > from)
                    to--;
                if (mirror != null && StalledMirrors.Contains(mirror))
                {
                    resp.StatusCode = status;
                    resp.ContentLength64 = to - from + 1;
                    resp.OutputStream.Write(data, (int)from, (int)(to - from + 1) / 2);
                    resp.OutputStream.Flush();
                    System.Threading.Tasks.Task.Delay(StallTime).ContinueWith(t => resp.Abort());
                    return;
                }
                Send(resp, status, data, (int)from, (int)(to - from + 1));
            }
            catch (Exception)
            {
                resp.Abort();
            }
        }

        private static void Send(HttpListenerResponse resp, int status, byte[] data, int offset, int count)
        {
            if (count < 0) count = data.Length;
            resp.StatusCode = status;
            resp.ContentLength64 = count;
            resp.OutputStream.Write(data, offset, count);
            resp.OutputStream.Close();
        }

        public static void Main(string[] args)
        {
            string dataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            int port = DefaultPort;
            var server = new Server(dataDir);
            var sample = new SampleData();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--data": server.DataDir = args[i + 1]; break;
                    case "--country": server.Country = args[i + 1]; break;
                    case "--down": server.DownMirrors.Add(args[i + 1]); break;
                    case "--badlength": server.BadLengthMirrors.Add(args[i + 1]); break;
                    case "--stall": server.StalledMirrors.Add(args[i + 1]); break;
                    case "--delay": server.MirrorDelay = int.Parse(args[i + 1]); break;
                    case "--updater": sample.NewerUpdater = args[i + 1] == "newer"; break;
                }
            }
            sample.Write(server.DataDir, "http://127.0.0.1:" + port + "/");
            server.Start(port);
            Console.WriteLine("Serving " + server.DataDir + " on http://127.0.0.1:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
