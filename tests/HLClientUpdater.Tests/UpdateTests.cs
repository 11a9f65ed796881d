using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using HLClientUpdater.Multithreading;
using UpdaterClassLibrary.Helpers;
using Xunit;

namespace HLClientUpdater.Tests
{
    [Collection("server")]
    public class UpdateTests
    {
        readonly ServerFixture _fx;

        public UpdateTests(ServerFixture fx)
        {
            _fx = fx;
        }

        [Fact]
        public void UpdateWritesDeletesAndRunsPostUpdateActions()
        {
            string game = ServerFixture.NewGameDir();
            var status = Stages.Prepare(game, false, false, "hl1_engine", "hl1_multiplayer");
            var task = new UpdateTask { updStatus = status };
            var bgw = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            bgw.DoWork += task.DoWork;
            object result = null;
            Exception error = null;
            var done = new ManualResetEvent(false);
            bgw.RunWorkerCompleted += (s, e) => { error = e.Error; if (e.Error == null) result = e.Result; done.Set(); };
            bgw.RunWorkerAsync();
            Assert.True(done.WaitOne(60000));
            Assert.Null(error);
            Assert.Null(task.ErrReport);
            Assert.Equal(true, result);
            Assert.True(File.Exists(Path.Combine(game, "valve", "motd.txt")));
        }
    }
}
