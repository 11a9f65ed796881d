/*
 * Tests, run against the shared update-server fixture, of how the updater decides on a self-update
 * and builds its command line, how it treats a -gamepid whose process is gone, how -autoupdate
 * picks packs, and how a copy patched with a custom address loads its extra data. Tests that
 * change Program's statics, the served files or the Resources cache put them back in a finally
 * block, because the other classes of the "server" collection share them and the fixture's folder.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using HLClientUpdater.Multithreading;
using UpdaterClassLibrary.Helpers;
using Xunit;

namespace HLClientUpdater.Tests
{
    [Collection("server")]
    public class CommandLineTests
    {
        readonly ServerFixture _fx;

        public CommandLineTests(ServerFixture fx)
        {
            _fx = fx;
        }

        [Fact]
        public void SelfUpdateIsNeededOnlyWhenTheServedUpdaterDiffers()
        {
            // The served checksum is kept so that the finally block can write it back; the server
            // reads each file anew on every request, so rewriting it changes what the next wakeup
            // sees.
            string md5File = Path.Combine(_fx.DataDir, "updater", "HLClientUpdater.exe.md5");
            string served = File.ReadAllText(md5File);
            Program.NoSelfUpdate = false;
            try
            {
                var task = new SampleTask();
                ServerFixture.Run(task, task.StartWakeupAsync);
                Assert.True(task.SuccessComplete);
                // While the served checksum is unchanged, the host's own checksum differs from it,
                // so the served updater is downloaded to UpdateFileName and must match the served
                // file byte for byte.
                Assert.True(task.SelfUpdateNeeded);
                Assert.Equal(File.ReadAllBytes(Path.Combine(_fx.DataDir, "updater", "HLClientUpdater.exe")), File.ReadAllBytes(task.UpdateFileName));
                File.Delete(task.UpdateFileName);

                // Serving the host's own MD5 makes the two checksums match; the wakeup then goes
                // on past the self-update check and loads all five sample packs.
                File.WriteAllText(md5File, CustomPacksHelper.CalcSelfMD5());
                task = new SampleTask();
                ServerFixture.Run(task, task.StartWakeupAsync);
                Assert.False(task.SelfUpdateNeeded);
                Assert.Equal(5, task.updStatus._packs.Count);
            }
            finally
            {
                Program.NoSelfUpdate = true;
                File.WriteAllText(md5File, served);
            }
        }

        [Fact]
        public void SelfUpdateCommandLinePassesTheFlagsOn()
        {
            // With default flags only -update and the quoted destination are passed; each flag set
            // below adds its switch in the order -silent, -gamepid, -workdir, -autoupdate, with
            // the path and the autoupdate value quoted.
            Assert.Equal("-update -dst \"/opt/game/HLClientUpdater.exe\"", MainForm.GetSelfUpdateArguments("/opt/game/HLClientUpdater.exe"));
            try
            {
                Program.InSilentMode = true;
                Program.GamePid = 42;
                Program.ExtWorkDir = "/opt/game";
                Program.ArgAutoupdate = "launcher";
                Assert.Equal("-update -dst \"/x.exe\" -silent -gamepid 42 -workdir \"/opt/game\" -autoupdate \"launcher\"",
                             MainForm.GetSelfUpdateArguments("/x.exe"));
            }
            finally
            {
                Program.InSilentMode = false;
                Program.GamePid = -1;
                Program.ExtWorkDir = null;
                Program.ArgAutoupdate = null;
            }
        }

        [Fact]
        public void GamePidOfAGameThatHasAlreadyExitedIsNotWaitedFor()
        {
            // Needs true and mono on the PATH; the finished process's id is passed on, so the
            // updater gets a pid that no longer runs.
            var game = System.Diagnostics.Process.Start("true");
            game.WaitForExit();
            var start = new System.Diagnostics.ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" -noselfupdate -gamepid " + game.Id)
            {
                UseShellExecute = false,
                WorkingDirectory = ServerFixture.NewGameDir()
            };
            using (var updater = System.Diagnostics.Process.Start(start))
            {
                // The test passes only if the updater is still running after 3000 ms, so an
                // updater that ends at once on this pid fails it; one that is still running is
                // killed so it doesn't outlast the test.
                bool exited = updater.WaitForExit(3000);
                if (!exited)
                    updater.Kill();
                Assert.False(exited);
            }
        }

        /// <summary>
        /// -autoupdate takes the packs present in the game folder and asks only when the
        /// preparation finds files to update.
        /// </summary>
        static uint AutoUpdateFiles(string game, out string[] taken)
        {
            var status = Stages.Wakeup();
            status.GamePath = game;
            // Only packs that IsPackPresent finds in the folder are taken, in the order of _packs;
            // with crossfire.bsp and game.ico present, the next test gets hl1_engine and
            // hl1_multiplayer.
            taken = status._packs.FindAll(p => HardCode.HardcodeManager.IsPackPresent(p.InternalName, game)).ConvertAll(p => p.InternalName).ToArray();
            if (taken.Length == 0)
                return 0;
            Assert.True(Stages.RunPrepare(status, taken).SuccessComplete);
            return status.NFilesToUpdate;
        }

        [Fact]
        public void AutoUpdateAsksOnlyWhenAnInstalledPackChanged()
        {
            string[] taken;
            string game = ServerFixture.NewGameDir();
            foreach (var f in new[] { @"valve\maps\crossfire.bsp", @"valve\game.ico" })
                ServerFixture.Put(game, f, UpdateServer.SampleData.Content(f));

            Assert.True(AutoUpdateFiles(game, out taken) > 0);
            Assert.Equal(new[] { "hl1_engine", "hl1_multiplayer" }, taken);

            Assert.Equal(0u, AutoUpdateFiles(ServerFixture.NewGameDir(), out taken));
            Assert.Empty(taken);
        }

        /// <summary>
        /// Resources as a copy of the program patched with a custom address has them.
        /// </summary>
        class PatchedResources : ResourceManager
        {
            readonly string _slot;

            public PatchedResources(string address)
                : base("HLClientUpdater.Resources", typeof(Program).Assembly)
            {
                // The slot is a sixteen-character marker, the address and a closing bar, the same
                // text SetCustomizationAddr writes into the executable, as RulesTests checks.
                _slot = "%=%=%=%=%=%=%=%=" + address + "|";
            }

            public override string GetString(string name, CultureInfo culture)
            {
                return name == "CustomPackData" ? _slot : base.GetString(name, culture);
            }
        }

        [Fact]
        public void PatchedCopyReadsTheHeadMirrorAndTheCustomPacks()
        {
            // Resources keeps its ResourceManager in this private static field; replacing it sends
            // every resource lookup through PatchedResources until the finally block restores the
            // saved one.
            FieldInfo field = typeof(Resources).GetField("resourceMan", BindingFlags.NonPublic | BindingFlags.Static);
            object saved = field.GetValue(null);
            field.SetValue(null, new PatchedResources("http://127.0.0.1:" + UpdateServer.Server.DefaultPort + "/custom/"));
            try
            {
                string game = ServerFixture.MakeGame();
                var status = Stages.Wakeup();
                Assert.NotNull(status.HeadMirror);
                Assert.Equal("", status._packs[0].ServerURL);
                var custom = status._packs.Last();
                Assert.Equal("custom_maps", custom.InternalName);
                Assert.True(custom.IsCustom);
                Assert.Equal(5, custom.DependencyLevel);
                Assert.NotNull(status.GlobalHostlist.SponsoredHostings.GetHostingByName("mirror_random"));

                status.GamePath = game;
                // Preparing a built-in pack together with the custom one marks custom1.bsp, which
                // MakeGame doesn't write, and gfx.wad, which MakeGame writes with three changed
                // bytes.
                Assert.True(Stages.RunPrepare(status, "hl1_engine", "custom_maps").SuccessComplete);
                Assert.True(status.FilesForUpdate[@"valve\maps\custom1.bsp"].NeedUpdating);
                Assert.True(status.FilesForUpdate[@"valve\gfx.wad"].NeedUpdating);
            }
            finally
            {
                field.SetValue(null, saved);
            }
        }
    }
}
