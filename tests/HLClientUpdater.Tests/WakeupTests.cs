/*
 * Checks the wakeup stage against the shared test server. A successful wakeup loads the pack list
 * in the server's order with its hidden and radio-group settings. It also records the client's
 * country and sorts hostings into IP-matched and random groups. A wakeup whose server data
 * directory holds no pack list ends without success.
 */
using System.IO;
using HLClientUpdater.Multithreading;
using Xunit;

namespace HLClientUpdater.Tests
{
    [Collection("server")]
    public class WakeupTests
    {
        readonly ServerFixture _fx;

        public WakeupTests(ServerFixture fx)
        {
            _fx = fx;
        }

        [Fact]
        public void WakeupLoadsPacksAndClassifiesHostings()
        {
            var task = new SampleTask();
            ServerFixture.Run(task, task.StartWakeupAsync);

            Assert.True(task.SuccessComplete);
            Assert.False(task.SelfUpdateNeeded);
            var status = task.updStatus;
            // Equal compares the sequences in order, so the packs keep the server's order and
            // hidden packs are included.
            Assert.Equal(new[] { "hl1_engine", "hl1_multiplayer", "cstrike_16", "cstrike_beta", "hl1_tools" },
                         status._packs.ConvertAll(p => p.InternalName));
            Assert.True(status._packs.Find(p => p.InternalName == "hl1_tools").Hidden);
            Assert.Equal("cstrike", status._packs.Find(p => p.InternalName == "cstrike_16").RadioGroup);
            Assert.Equal("RU", status.CurrentCountry);

            var hosts = status.GlobalHostlist;
            Assert.NotNull(hosts.IpMatchedHostings.GetHostingByName("mirror_local"));
            Assert.NotNull(hosts.RandomHostings.GetHostingByName("mirror_random"));
            // mirror_old is absent from the whole host list, not only from one group.
            Assert.Null(hosts.GetHostingByName("mirror_old"));
            Assert.Equal("banner", hosts.GetHostingByName("mirror_local").GetDlBannerAdviserment().AdIdent);
        }

        [Fact]
        public void WakeupFailsWhenTheServerHasNoPackList()
        {
            string dataDir = _fx.Server.DataDir;
            // Points the shared server at a data directory that has no pack list. The finally
            // block restores the old directory for the other tests.
            _fx.Server.DataDir = Path.GetTempPath() + "hlcu-empty";
            try
            {
                var task = new SampleTask();
                ServerFixture.Run(task, task.StartWakeupAsync);
                Assert.False(task.SuccessComplete);
            }
            finally
            {
                _fx.Server.DataDir = dataDir;
            }
        }
    }
}
