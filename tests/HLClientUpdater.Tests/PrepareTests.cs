/*
 * Preparation tests against the shared fixture: which files of a game folder get marked, what
 * archives and sizes follow from that, how customization files and deletes are treated, which of
 * two packages wins a file both name, and how a missing package ends the stage.
 */
using System.IO;
using System.Linq;
using UpdaterClassLibrary.Updates;
using Xunit;

namespace HLClientUpdater.Tests
{
    [Collection("server")]
    public class PrepareTests
    {
        public PrepareTests(ServerFixture fx)
        {
        }

        [Fact]
        public void PreparationFindsTheChangedFilesAndTheirArchives()
        {
            string game = ServerFixture.MakeGame();
            var status = Stages.Prepare(game, true, false, "hl1_engine", "hl1_multiplayer");

            // gfx.wad changed, config.cfg and game.ico missing, old.dll to delete; player.mdl kept.
            Assert.Equal(new[] { @"valve\config.cfg", @"valve\game.ico", @"valve\gfx.wad", @"valve\old.dll" },
                         status.FilesForUpdate.Values.Where(f => f.NeedUpdating).Select(f => f.Path).OrderBy(p => p));
            Assert.Equal(4u, status.NFilesToUpdate);
            Assert.Equal(2, status.ArchivesForDownload.Count);
            // BytesToDownload is the sum of the archives' inclusive byte ranges, End - Start + 1
            // for each.
            Assert.Equal((ulong)status.ArchivesForDownload.Sum(a => (long)(a.End - a.Start + 1)), status.BytesToDownload);

            ulong newSizes = status.FilesForUpdate.Values.Where(f => f.NeedUpdating && f.Action == UpdateFileAction.Update).Aggregate(0ul, (n, f) => n + f.Size);
            Assert.Equal(newSizes, status.ExtractedSize);
            // Worked from MakeGame: the 3 old bytes of gfx.wad and the 1 byte of old.dll are taken
            // off the new sizes and make up the backup; config.cfg and game.ico are missing, so
            // they add no old size.
            Assert.Equal((long)newSizes - 3 - 1, status.SpaceNeeded);
            Assert.Equal(3ul + 1, status.BackupSpace);
            Assert.True(status._packs.Find(p => p.InternalName == "hl1_multiplayer").IsOutdated);
            Assert.False(status._packs.Find(p => p.InternalName == "cstrike_16").IsOutdated);
        }

        [Fact]
        public void CustomizationFilesAreKeptUnlessUpdatingAllAndDeletesNeedAnExistingFile()
        {
            string game = ServerFixture.MakeGame();
            // With old.dll removed, its delete action has no file to act on, so it is not marked.
            File.Delete(Path.Combine(game, "valve", "old.dll"));
            // The two runs differ only in the third argument, which lets customization files such
            // as player.mdl be replaced.
            var keep = Stages.Prepare(game, false, false, "hl1_engine");
            var all = Stages.Prepare(game, false, true, "hl1_engine");

            Assert.False(keep.FilesForUpdate[@"valve\models\player.mdl"].NeedUpdating);
            Assert.True(all.FilesForUpdate[@"valve\models\player.mdl"].NeedUpdating);
            // A missing customization file is updated either way.
            Assert.True(keep.FilesForUpdate[@"valve\config.cfg"].NeedUpdating);
            Assert.False(keep.FilesForUpdate[@"valve\old.dll"].NeedUpdating);
            Assert.Equal(keep.NFilesToUpdate + 1, all.NFilesToUpdate);
        }

        [Fact]
        public void LaterPackageWinsAFileBothName()
        {
            var status = Stages.Wakeup();
            status.GamePath = ServerFixture.NewGameDir();
            // Raising cstrike_16's level puts its package last in PackagesForDownload, and
            // liblist.gam, which both packs name, then maps to cstrike_16's own entry.
            status._packs.Find(p => p.InternalName == "cstrike_16").InternalDependencyLevel = 10;
            Assert.True(Stages.RunPrepare(status, "cstrike_beta", "cstrike_16").SuccessComplete);

            Assert.Equal("cstrike_16", status.PackagesForDownload.Last().Name);
            Assert.Same(status.PackagesForDownload.Last().Archives[0].Files[0], status.FilesForUpdate[@"cstrike\liblist.gam"]);
            Assert.DoesNotContain(status.ArchivesForDownload, a => a.ParentPackage.Name == "cstrike_beta");
        }

        [Fact]
        public void MissingPackageEndsTheStageWithItsMessage()
        {
            var status = Stages.Wakeup();
            status.GamePath = ServerFixture.NewGameDir();
            // A package name the server has no definition for.
            status._packs[0].PackPackages.Add(new PackPackage { PackageFullName = "nothing.1" });
            var task = Stages.RunPrepare(status, status._packs[0].InternalName);

            Assert.False(task.SuccessComplete);
            Assert.Equal("Can't receive update info: Failed to load definition of nothing.1", task.ErrorMessage);
        }
    }
}
