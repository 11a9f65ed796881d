/*
 * Runs the updater's first two stages against the test server, the same way the window runs them.
 * Wakeup runs a SampleTask and returns the UpdateStatus it filled. RunPrepare gives that status,
 * and some of its packs, to a PrepareTask. Prepare chains the two after setting the game path and
 * the backup and force flags on the status.
 */
using System.Linq;
using HLClientUpdater.Multithreading;
using Xunit;

namespace HLClientUpdater.Tests
{
    /// <summary>
    /// The wakeup and preparation stages, run as the window runs them.
    /// </summary>
    public static class Stages
    {
        public static UpdateStatus Wakeup()
        {
            var task = new SampleTask();
            ServerFixture.Run(task, task.StartWakeupAsync);
            Assert.True(task.SuccessComplete);
            return task.updStatus;
        }

        public static PrepareTask RunPrepare(UpdateStatus status, params string[] packs)
        {
            // Packs keeps the status's own pack objects whose InternalName is among the given
            // names, in the status's order. A name that matches no pack is dropped without
            // failing.
            var task = new PrepareTask { updStatus = status, Packs = status._packs.FindAll(p => packs.Contains(p.InternalName)) };
            ServerFixture.Run(task, task.StartPrepareAsync);
            return task;
        }

        public static UpdateStatus Prepare(string game, bool backup, bool force, params string[] packs)
        {
            var status = Wakeup();
            status.GamePath = game;
            status.NeedBackup = backup;
            status.ForceUpdating = force;
            Assert.True(RunPrepare(status, packs).SuccessComplete);
            return status;
        }
    }
}
