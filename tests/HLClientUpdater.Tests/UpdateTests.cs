/*
 * Checks the update stage end to end against the shared server fixture. Each update test builds a
 * game directory, prepares it with Stages.Prepare, then runs an UpdateTask on a BackgroundWorker
 * and inspects the files on disk. The tests check written, deleted and backed-up files and the
 * post-update actions, failover between mirrors, block-ranged downloads, broken-off downloads,
 * cancellation and waiting for the running game. The remaining tests call ArchiveDownloader,
 * UpdateTask.Extract, CA_DownloadFile and HardcodeManager.PostUpdate directly.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using HLClientUpdater.Multithreading;
using UpdaterClassLibrary.Helpers;
using UpdaterClassLibrary.Updates;
using UpdaterClassLibrary.Updates.CustomActions;
using Xunit;

namespace HLClientUpdater.Tests
{
    /// <summary>
    /// The class shares one ServerFixture with the other classes in the "server" collection, and
    /// xUnit runs a collection's tests one at a time. The tests rely on this because they change
    /// the server's mirror lists and Program.GameProc.
    /// </summary>
    [Collection("server")]
    public class UpdateTests
    {
        readonly ServerFixture _fx;

        public UpdateTests(ServerFixture fx)
        {
            _fx = fx;
        }

        /// <summary>
        /// Runs the update stage on its BackgroundWorker, as the window does; cancel asks it to
        /// stop at once.
        /// </summary>
        static bool RunUpdate(UpdateTask task, bool cancel = false)
        {
            // WorkerSupportsCancellation must be true, or CancelAsync throws.
            // WorkerReportsProgress lets DoWork call ReportProgress without an
            // InvalidOperationException.
            var bgw = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            bgw.DoWork += task.DoWork;
            bool result = false;
            Exception error = null;
            var done = new ManualResetEvent(false);
            // Result is read only when Error is null, because reading it after a failed run
            // rethrows the error. The event is set in every case so that the wait below returns.
            bgw.RunWorkerCompleted += (s, e) => { error = e.Error; if (e.Error == null) result = (bool)e.Result; done.Set(); };
            bgw.RunWorkerAsync();
            // Cancelling right after the start sets CancellationPending before or while DoWork
            // begins, so the task sees the stop request at its first check.
            if (cancel)
                bgw.CancelAsync();
            // The 60-second limit makes a hung update fail the test instead of blocking it. An
            // exception thrown from DoWork arrives here as error and fails the Null check.
            Assert.True(done.WaitOne(60000));
            Assert.Null(error);
            return result;
        }

        static string Md5(string game, string path)
        {
            // Update paths use backslashes, which are ordinary filename characters on Unix. For
            // example, @"valve\game.ico" becomes game/valve/game.ico.
            return FileHelper.GetMD5Hash(Path.Combine(game, path.Replace('\\', '/')));
        }

        [Fact]
        public void UpdateWritesDeletesBacksUpAndRunsPostUpdateActions()
        {
            string game = ServerFixture.MakeGame();
            // Seeds an old favorites list that ends in a newline, so the hl1_engine post-update
            // step has a readable list to move.
            ServerFixture.Put(game, @"config\serverbrowser.vdf", System.Text.Encoding.ASCII.GetBytes(
                "\"filters\"\n{\n\t\"favorites\"\n\t{\n\t\t\"0\"\n\t\t{\n\t\t\t\"name\"\t\"Old Server\"\n\t\t}\n\t}\n}\n"));
            // Turns the backup on, so replaced and deleted files should be copied under
            // game/backup.
            var status = Stages.Prepare(game, true, false, "hl1_engine", "hl1_multiplayer", "cstrike_16");
            var task = new UpdateTask { updStatus = status };

            Assert.True(RunUpdate(task));
            Assert.Null(task.ErrReport);

            // Only regular files whose action is Update are hashed. Deletions and other file types
            // are checked separately below.
            foreach (var f in status.FilesForUpdate.Values.Where(f => f.Action == UpdateFileAction.Update && f.Type == UpdateFileType.Regular))
                Assert.Equal(f.MD5, Md5(game, f.Path));
            // pak0.pak is checked by its length only, against the size the sample data gives for
            // the big file.
            Assert.Equal(UpdateServer.SampleData.BigFileSize, new FileInfo(Path.Combine(game, "cstrike", "pak0.pak")).Length);
            Assert.False(File.Exists(Path.Combine(game, "valve", "old.dll")));
            Assert.Equal(new byte[] { 4, 5 }, File.ReadAllBytes(Path.Combine(game, "valve", "models", "player.mdl")));

            // Single also asserts that the update made exactly one backup directory.
            string backup = Directory.GetDirectories(Path.Combine(game, "backup")).Single();
            // The backup keeps each file's subpath and its bytes from before the update, both for
            // a replaced file (gfx.wad) and for a deleted one (old.dll).
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(backup, "valve", "gfx.wad")));
            Assert.Equal(new byte[] { 6 }, File.ReadAllBytes(Path.Combine(backup, "valve", "old.dll")));

            // HardcodeManager.PostUpdate, the packs' actions, then the ads of mirror_local.
            Assert.True(File.Exists(Path.Combine(game, "Half-Life.lnk")));
            Assert.True(File.Exists(Path.Combine(game, "Counter-Strike 1.6.lnk")));
            Assert.True(File.Exists(Path.Combine(game, "Half-Life Multiplayer.lnk")));
            Assert.Equal("Welcome to the sample server.\n", File.ReadAllText(Path.Combine(game, "valve", "motd.txt")));
            string favorites = File.ReadAllText(Path.Combine(game, "config", "rev_Serverbrowser.vdf"));
            Assert.Contains("\"Sample Server\"", favorites);
            Assert.Contains("\"Sponsored Server\"", favorites);
            // HL1Engine moved the old favorites before the actions added to them.
            Assert.Contains("\"Old Server\"", favorites);
            Assert.False(File.Exists(Path.Combine(game, "config", "serverbrowser.vdf")));
            // The banner line is built from HeadServerURL, so it shows that the ads of
            // mirror_local were applied.
            Assert.Contains("ContentProviderBanner=" + status.HeadServerURL + "files/banner.png",
                            File.ReadAllText(Path.Combine(game, "update", "settings.ini")));

            // A second Prepare without backup finds zero files to update. This shows that every
            // file now matches what the server lists.
            var again = Stages.Prepare(game, false, false, "hl1_engine", "hl1_multiplayer", "cstrike_16");
            Assert.Equal(0u, again.NFilesToUpdate);
        }

        [Fact]
        public void DownloadMovesToTheOtherHostingAndFailsWhenNoneServes()
        {
            // Each kind of broken mirror is tried in turn on mirror1: one that is down, one that
            // sends a wrong length and one that stalls. Each kind gets a fresh game directory.
            foreach (var broken in new[] { _fx.Server.DownMirrors, _fx.Server.BadLengthMirrors, _fx.Server.StalledMirrors })
            {
                string game = ServerFixture.MakeGame();
                var status = Stages.Prepare(game, false, false, "hl1_engine", "hl1_multiplayer");
                // The break is added after Prepare, so only the update stage's downloads meet it.
                broken.Add("mirror1");
                try
                {
                    Assert.True(RunUpdate(new UpdateTask { updStatus = status }));
                }
                finally
                {
                    // The finally block clears the shared server state even when the assertion
                    // throws, so later iterations and tests see working mirrors.
                    broken.Clear();
                }
                // The installed game.ico hashes to the expected MD5, so the update still fetched
                // it while mirror1 was broken.
                Assert.Equal(Md5(game, @"valve\game.ico"), status.FilesForUpdate[@"valve\game.ico"].MD5);
                // Only mirror_random served, and it carries no ads.
                Assert.Null(status.UsedHostings.GetHostingByName("mirror_local"));
                Assert.False(File.Exists(Path.Combine(game, "update", "settings.ini")));
            }

            // With mirror1 and mirror2 both down, no hosting can serve the archive.
            string game2 = ServerFixture.MakeGame();
            var status2 = Stages.Prepare(game2, false, false, "hl1_engine");
            var task = new UpdateTask { updStatus = status2 };
            _fx.Server.DownMirrors.Add("mirror1");
            _fx.Server.DownMirrors.Add("mirror2");
            try
            {
                // The worker ends without an exception, but the result is false and the failure is
                // reported through ErrReport.
                Assert.False(RunUpdate(task));
            }
            finally
            {
                _fx.Server.DownMirrors.Clear();
            }
            Assert.StartsWith("Unable to download archive", task.ErrReport.ErrorMessage);
            // gfx.wad keeps its original bytes, so the failed update changed nothing in the game.
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(game2, "valve", "gfx.wad")));
        }

        [Fact]
        public void DownloadAsksEachBlockOnlyForTheArchivesPart()
        {
            // Three blocks of 10 bytes; the archive is the first 25 bytes of the package.
            byte[] package = Enumerable.Range(0, 30).Select(i => (byte)i).ToArray();
            // Block i covers package bytes i*10 to i*10+9 and is served from its own file. The
            // random name keeps the file from clashing with other files in the mirror directory.
            var pkgHosting = new PkgHosting { Name = "three" };
            for (int i = 0; i < 3; i++)
            {
                string name = "three-" + Guid.NewGuid().ToString("N") + ".dat";
                File.WriteAllBytes(Path.Combine(_fx.DataDir, "mirror", name), package.Skip(i * 10).Take(10).ToArray());
                pkgHosting.Blocks.Add(new Block { Start = (ulong)i * 10, Size = 10, Url = "http://127.0.0.1:" + UpdateServer.Server.DefaultPort + "/mirror1/" + name });
            }
            var hosts = new HostingCollection();
            hosts.RandomHostings.AddHosting(new Hosting { Name = "three" }, 1, null);
            hosts.AddPackageHosting(pkgHosting);
            // End is inclusive, so 0 to 24 is 25 bytes. This takes blocks 0 and 1 whole and only
            // bytes 20 to 24 of block 2.
            var arc = new Archive { Start = 0, End = 24 };
            var completed = new System.Collections.Generic.LinkedList<Archive>();
            var errors = new System.Collections.Generic.LinkedList<string>();

            var dl = new ArchiveDownloader(arc, hosts, completed, errors, null, "three", new HostingGroup());
            Assert.True(dl.StartDownload());
            // Polls for up to 200 × 50 ms, which is 10 seconds.
            for (int i = 0; i < 200 && !dl.Completed; i++)
                Thread.Sleep(50);

            Assert.Empty(errors);
            Assert.Same(arc, completed.Single());
            // Exactly 25 bytes must match. Bytes 25 to 29 of block 2 must not end up in the
            // archive's data.
            Assert.Equal(package.Take(25), arc.DownloadedData);
        }

        [Fact]
        public void DownloadsThatBreakOffGiveNoPartOfTheFile()
        {
            File.WriteAllBytes(Path.Combine(_fx.DataDir, "mirror", "action.bin"), new byte[100000]);
            string url = "http://127.0.0.1:" + UpdateServer.Server.DefaultPort + "/mirror1/action.bin";

            // The action's file lies on a full disk.
            string game = ServerFixture.NewGameDir();
            Directory.CreateDirectory(Path.Combine(game, "x"));
            // Every write to /dev/full fails with "no space left", so a write through the link
            // raises IOException. WaitForExit makes sure the link exists before the action runs.
            System.Diagnostics.Process.Start("ln", "-s /dev/full " + Path.Combine(game, "x", "action.bin")).WaitForExit();
            var action = new CA_DownloadFile { RemoteURL = url, LocalPath = @"x\action.bin" };
            Assert.ThrowsAny<IOException>(() => action.Execute(new UpdateStatus { GamePath = game }, CA_ExecutingEvent.PostUpdate));
            // After the failed write, nothing remains at the local path.
            Assert.False(File.Exists(Path.Combine(game, "x", "action.bin")));

            // The server stops sending halfway.
            _fx.Server.StalledMirrors.Add("mirror1");
            // The stall time is shortened for this check, and the finally block sets it back to
            // 120000 for the other tests.
            _fx.Server.StallTime = 300;
            try
            {
                // A download that stops partway returns null, not a truncated buffer.
                Assert.Null(Http.HttpGetFile.GetContentsInBuffer(url));
            }
            finally
            {
                _fx.Server.StalledMirrors.Clear();
                _fx.Server.StallTime = 120000;
            }
        }

        [Fact]
        public void OldServerListMovesOnlyWhenItCanBeRead()
        {
            // The list ends at its closing brace, with no line break.
            string game = ServerFixture.NewGameDir();
            // This list ends at its closing brace with no newline, and it must still be read and
            // moved.
            ServerFixture.Put(game, @"config\serverbrowser.vdf", System.Text.Encoding.ASCII.GetBytes(
                "\"filters\"\n{\n\t\"favorites\"\n\t{\n\t\t\"0\"\n\t\t{\n\t\t\t\"name\"\t\"Old Server\"\n\t\t}\n\t}\n}"));
            // PostUpdate is called directly with a pack name and a game directory, without running
            // an update.
            HardCode.HardcodeManager.PostUpdate("hl1_engine", game);
            Assert.Contains("\"Old Server\"", File.ReadAllText(Path.Combine(game, "config", "rev_Serverbrowser.vdf")));
            Assert.False(File.Exists(Path.Combine(game, "config", "serverbrowser.vdf")));

            string broken = ServerFixture.NewGameDir();
            // This list is truncated with its braces left open, so it cannot be read.
            ServerFixture.Put(broken, @"config\serverbrowser.vdf", System.Text.Encoding.ASCII.GetBytes("\"filters\"\n{\n\t\"favorites\"\n"));
            HardCode.HardcodeManager.PostUpdate("hl1_engine", broken);
            // An unreadable list stays where it was instead of being moved or lost.
            Assert.True(File.Exists(Path.Combine(broken, "config", "serverbrowser.vdf")));
        }

        [Fact]
        public void StopEndsTheUpdateWithoutFinishingIt()
        {
            string game = ServerFixture.MakeGame();
            var status = Stages.Prepare(game, false, false, "hl1_engine", "hl1_multiplayer");
            var task = new UpdateTask { updStatus = status };

            // A stop request gives false with no ErrReport, so stopping is not reported as an
            // error.
            Assert.False(RunUpdate(task, cancel: true));
            Assert.Null(task.ErrReport);
            // old.dll still exists and motd.txt was not written. So a stopped update neither
            // deletes files nor runs the post-update actions.
            Assert.True(File.Exists(Path.Combine(game, "valve", "old.dll")));
            Assert.False(File.Exists(Path.Combine(game, "valve", "motd.txt")));
        }

        [Fact]
        public void UpdateWritesNothingUntilTheGameHasExited()
        {
            string game = ServerFixture.MakeGame();
            var status = Stages.Prepare(game, false, false, "hl1_engine");
            // A process that exits after about three seconds is set as Program.GameProc, the game
            // the update must wait for.
            Program.GameProc = System.Diagnostics.Process.Start("sleep", "3");
            try
            {
                var task = new UpdateTask { updStatus = status };
                // RunUpdate blocks until completion, so it runs on its own thread while the test
                // checks the disk partway through.
                var updated = new Thread(() => RunUpdate(task));
                updated.Start();
                // At 1.5 seconds the process is still running, so old.dll must still be there.
                Thread.Sleep(1500);
                Assert.True(File.Exists(Path.Combine(game, "valve", "old.dll")));
                Assert.True(updated.Join(60000));
                Assert.True(Program.GameProc.HasExited);
                Assert.False(File.Exists(Path.Combine(game, "valve", "old.dll")));
            }
            finally
            {
                // Program.GameProc is static, so it is reset for the other tests.
                Program.GameProc = null;
            }
        }

        [Fact]
        public void UnpackingWritesOnlyTheFilesThatNeedUpdatingFromTheirPlace()
        {
            string game = ServerFixture.NewGameDir();
            byte[] a = { 10, 11, 12 }, b = { 20, 21 };
            var fa = new UpdateFileInfo { Path = @"x\a.bin", Start = 0, Size = 3, MD5 = FileHelper.GetMD5Hash(new MemoryStream(a)), NeedUpdating = true };
            var fb = new UpdateFileInfo { Path = @"x\b.bin", Start = 3, Size = 2, MD5 = FileHelper.GetMD5Hash(new MemoryStream(b)), NeedUpdating = false };
            // With Start 0, the expected bytes 10, 11, 12 sit one byte into DownloadedData, after
            // the leading 0. The test fixes this offset.
            var arc = new Archive { DownloadedData = new byte[] { 0, 10, 11, 12, 20, 21 } };
            arc.Files.Add(fa);
            arc.Files.Add(fb);
            var status = new UpdateStatus { GamePath = game };
            // Both files are also registered in FilesForUpdate, keyed by their paths.
            status.FilesForUpdate[fa.Path] = fa;
            status.FilesForUpdate[fb.Path] = fb;

            new UpdateTask { updStatus = status }.Extract(arc);

            Assert.Equal(a, File.ReadAllBytes(Path.Combine(game, "x", "a.bin")));
            // b.bin's bytes are in the buffer, but NeedUpdating is false, so Extract writes
            // nothing for it.
            Assert.False(File.Exists(Path.Combine(game, "x", "b.bin")));
            // Extract drops the archive's buffer once it has unpacked it.
            Assert.Null(arc.DownloadedData);
        }
    }
}
