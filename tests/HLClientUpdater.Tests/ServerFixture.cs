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
        /// A game folder as a user has it: some files right, some changed, a customization file
        /// changed, some missing, and a file the update deletes.
        /// </summary>
        public static string MakeGame()
        {
            string dir = NewGameDir();
            Put(dir, "hl.exe", UpdateServer.SampleData.Content("hl.exe"));
            Put(dir, @"update\version.txt", UpdateServer.SampleData.Content(@"update\version.txt"));
            Put(dir, @"valve\gfx.wad", new byte[] { 1, 2, 3 });
            Put(dir, @"valve\models\player.mdl", new byte[] { 4, 5 });
            Put(dir, @"valve\old.dll", new byte[] { 6 });
            Put(dir, @"valve\maps\crossfire.bsp", UpdateServer.SampleData.Content(@"valve\maps\crossfire.bsp"));
            return dir;
        }

        public static void Put(string dir, string path, byte[] data)
        {
            string full = Path.Combine(dir, path.Replace('\\', '/'));
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllBytes(full, data);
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
