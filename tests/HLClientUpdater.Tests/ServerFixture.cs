using System;
using System.IO;
using System.Threading;
using Xunit;

namespace HLClientUpdater.Tests
{
    /// <summary>
    /// The update-server stand-in with its sample data, on the port Resources.Servers names.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public readonly UpdateServer.Server Server;
        public readonly string DataDir;

        public ServerFixture()
        {
            DataDir = Path.Combine(Path.GetTempPath(), "hlcu-tests-" + Guid.NewGuid().ToString("N"));
            new UpdateServer.SampleData().Write(DataDir, "http://127.0.0.1:" + UpdateServer.Server.DefaultPort + "/");
            Server = new UpdateServer.Server(DataDir);
            Server.Start(UpdateServer.Server.DefaultPort);
            HardCode.HardcodeManager.Init();
            // The test host is not the served updater, so its MD5 never matches.
            Program.NoSelfUpdate = true;
        }

        public void Dispose()
        {
            Server.Stop();
            Directory.Delete(DataDir, true);
        }

        public static string NewGameDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "hlcu-game-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Runs an AsyncTask to its end, as the progress form does.
        /// </summary>
        public static void Run(Multithreading.AsyncTask task, Func<bool> start)
        {
            var done = new ManualResetEvent(false);
            task.Completed = (s, e) => { if (e.Error != null) System.Console.Error.WriteLine(e.Error); done.Set(); };
            Assert.True(start());
            Assert.True(done.WaitOne(60000));
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
