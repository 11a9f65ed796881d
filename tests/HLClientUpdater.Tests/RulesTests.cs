/*
 * Unit tests of the rules under the update jobs: weighted and ordered choice of hostings, subnet
 * matching, the server-browser file, the serialized list forms, the file container, stream
 * copying, the customization slot, shortcut files, the command-line parser and translation lookup.
 * The class is outside the "server" collection and uses only ServerFixture's static folder
 * helpers, so it needs no running server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using HLClientUpdater.HardCode;
using HLClientUpdater.Translation;
using SevenZip.Compression.LZMA;
using UpdaterClassLibrary.Compression;
using UpdaterClassLibrary.Extensions;
using UpdaterClassLibrary.Helpers;
using UpdaterClassLibrary.Net;
using UpdaterClassLibrary.Updates;
using Xunit;

namespace HLClientUpdater.Tests
{
    /// <summary>
    /// The rules the jobs rest on.
    /// </summary>
    public class RulesTests
    {
        static Hosting Host(string name)
        {
            return new Hosting { Name = name };
        }

        [Fact]
        public void HostingGroupPicksByWeightAndSkipsZeroWeights()
        {
            var group = new HostingGroup();
            Hosting light = Host("light"), heavy = Host("heavy"), none = Host("none");
            group.AddHosting(light, 1, null);
            group.AddHosting(heavy, 9, null);
            group.AddHosting(none, 0, null);

            int heavyCount = 0;
            for (int i = 0; i < 2000; i++)
            {
                Hosting h = group.GetRandomHosting();
                Assert.NotSame(none, h);
                if (h == heavy) heavyCount++;
            }
            // With weights 1, 9 and 0, the heavy hosting should come up about 9 times in 10, about
            // 1800 of 2000 draws; the range leaves room for chance, and the zero-weight hosting
            // must never come up.
            Assert.InRange(heavyCount, 1600, 1950);

            Assert.True(group.TryRemove(heavy));
            // A second remove of the same hosting reports false; after that only light is left to
            // pick.
            Assert.False(group.TryRemove(heavy));
            for (int i = 0; i < 50; i++)
                Assert.Same(light, group.GetRandomHosting());
        }

        [Fact]
        public void HostingCollectionGoesThroughTheGroupsInPriorityOrder()
        {
            var hosts = new HostingCollection();
            hosts.RandomHostings.AddHosting(Host("random"), 5, null);
            hosts.IpMatchedHostings.AddHosting(Host("ip"), 1, null);
            hosts.SponsoredHostings.AddHosting(Host("sponsored"), 1, null);
            hosts.CountryMatchedHostings.AddHosting(Host("country"), 1, null);

            // Asking for the current hosting twice doesn't move on; each next call steps through
            // sponsored, IP-matched, country-matched, random and then null, which is not the order
            // the groups were filled in, and random's higher weight doesn't change it.
            Assert.Equal("sponsored", hosts.GetCurrentPkgHosting().Name);
            Assert.Equal("sponsored", hosts.GetCurrentPkgHosting().Name);
            Assert.Equal("ip", hosts.GetNextPkgHosting().Name);
            Assert.Equal("country", hosts.GetNextPkgHosting().Name);
            Assert.Equal("random", hosts.GetNextPkgHosting().Name);
            Assert.Null(hosts.GetNextPkgHosting());
        }

        [Fact]
        public void OnlyHostingsWithPackageDataStayForAPackage()
        {
            var global = new HostingCollection();
            global.IpMatchedHostings.AddHosting(Host("a"), 1, null);
            global.RandomHostings.AddHosting(Host("b"), 1, null);
            global.AddPackageHosting(new PkgHosting { Name = "a" });

            var forPackage = new HostingCollection(global);
            forPackage.AddPackageHosting(new PkgHosting { Name = "b" });
            // "a" has package data only in the global collection, yet the copy drops it, so the
            // copy's hostings carry only the package data added to the copy; the global collection
            // is left as it was.
            forPackage.ClearHostingsWithNoPkgData();

            Assert.Null(forPackage.GetHostingByName("a"));
            Assert.Equal("b", forPackage.GetCurrentPkgHosting().Name);
            Assert.NotNull(global.GetHostingByName("a"));
            Assert.NotNull(global.GetHostingByName("a").PackageHostingData);
        }

        [Fact]
        public void SubnetMatchesAddressesInItsRange()
        {
            var net = new Subnet { CIDRNotation = "10.1.0.0/16" };
            Assert.True(net.IsAddrInRange(Subnet.ParseIPAddress("10.1.200.3")));
            Assert.False(net.IsAddrInRange(Subnet.ParseIPAddress("10.2.0.1")));
            Assert.Equal("10.1.0.0/16", net.ToString());
            // A /0 prefix matches any address; a notation without a prefix length, or an address
            // of three parts, throws a plain Exception, which Assert.Throws requires exactly.
            Assert.True(new Subnet { CIDRNotation = "0.0.0.0/0" }.IsAddrInRange(Subnet.ParseIPAddress("8.8.8.8")));
            Assert.Throws<Exception>(() => new Subnet { CIDRNotation = "10.1.0.0" });
            Assert.Throws<Exception>(() => Subnet.ParseIPAddress("10.1.0"));
        }

        [Fact]
        public void ServerBrowserKeepsFavoritesAndHistoryThroughASave()
        {
            string game = ServerFixture.NewGameDir();
            ServerFixture.Put(game, @"config\rev_Serverbrowser.vdf", Encoding.ASCII.GetBytes(
                "\"Filters\"\n{\n\t\"favorites\"\n\t{\n\t\t\"0\"\n\t\t{\n\t\t\t\"name\"\t\"One\"\n\t\t\t\"address\"\t\"1.2.3.4:27015\"\n" +
                "\t\t\t\"lastplayed\"\t\"5\"\n\t\t\t\"appid\"\t\"10\"\n\t\t\t\"gamedir\"\t\"cstrike\"\n\t\t}\n\t}\n" +
                "\t\"other\"\n\t{\n\t\t\"x\"\t\"y\"\n\t}\n\t\"key\"\t\"value\"\n\t\"history\"\n\t{\n\t}\n}\n"));

            // The file has a favorites group with one server, an unknown block "other", a loose
            // key and an empty history group.
            var list = ServerBrowser.LoadServers(game, GameType.game_GoldSrc, false);
            list.AddServerToGroup("favorites", "Two", "5.6.7.8:27015", "valve", 0, 70);
            ServerBrowser.SaveServers(game, GameType.game_GoldSrc, list);
            var reread = ServerBrowser.LoadServers(game, GameType.game_GoldSrc, false);

            Assert.Equal("Filters", reread.GroupListName);
            var favorites = reread.GetGroup("favorites", false);
            Assert.Equal(new[] { "One", "Two" }, favorites.Servers.ConvertAll(s => s.Name));
            Assert.Equal(5u, favorites.GetServer("1.2.3.4:27015", false).LastPlayed);
            Assert.NotNull(reread.GetGroup("history", false));
            // The order and LastPlayed of kept servers survive the save, the empty history group
            // comes back and "other" does not, and a folder without the file gives null rather
            // than an empty list.
            Assert.Null(reread.GetGroup("other", false));
            Assert.Null(ServerBrowser.LoadServers(ServerFixture.NewGameDir(), GameType.game_GoldSrc, false));
        }

        [Fact]
        public void XmlSerializeableLoadsPlainLzmaCsAndLzmaCData()
        {
            var list = new PackList { Name = "sample" };
            list.PackFiles.Add(new PackFile { PackFileName = "a.pack", PackName = "a", PackVersion = "1" });
            var xml = new MemoryStream();
            list.Save(xml);
            byte[] plain = xml.ToArray();

            var lzmaCs = new MemoryStream();
            list.Save(lzmaCs, CompressionType.LzmaCS);
            var lzmaC = new MemoryStream();
            // The LzmaC form is built by hand as the CompressionType byte followed by the
            // encoder's output, so Load has to read all three forms from the stream alone.
            lzmaC.WriteByte((byte)CompressionType.LzmaC);
            LzmaCSHelper.Encode(new MemoryStream(plain), lzmaC, null);

            foreach (byte[] data in new[] { plain, lzmaCs.ToArray(), lzmaC.ToArray() })
                Assert.Equal("a.pack", PackList.Load(new MemoryStream(data)).PackFiles[0].PackFileName);
            Assert.ThrowsAny<Exception>(() => PackList.Load(new MemoryStream(new byte[] { 7, 1, 2 })));

            // A hosting list read from a file knows the ad types too.
            string file = Path.Combine(ServerFixture.NewGameDir(), "a.hostingList");
            var hostings = new HostingList { Name = "a" };
            hostings.Hostings.Add(new Hosting { Name = "m" });
            hostings.Hostings[0].Ads.Add(new Ad_UpdatingBanner { AdIdent = "banner" });
            // Ad_UpdatingBanner is given as an extra type only when saving, yet Load returns the
            // ad as that type.
            hostings.Save(file, new[] { typeof(Ad_UpdatingBanner) });
            Assert.IsType<Ad_UpdatingBanner>(HostingList.Load(file).Hostings[0].Ads[0]);
        }

        [Fact]
        public void SimpleContainerReadsBackTheFolderItWasMadeFrom()
        {
            string dir = ServerFixture.NewGameDir();
            ServerFixture.Put(dir, "top.txt", Encoding.ASCII.GetBytes("top"));
            ServerFixture.Put(dir, @"sub\inner.txt", Encoding.ASCII.GetBytes("inner file"));
            var written = new MemoryStream();
            new SimpleContainer(dir).WriteToStream(written);
            written.Position = 0;

            var container = new SimpleContainer(written);
            Assert.Equal("top", new StreamReader(container.GetFileStream("top.txt")).ReadToEnd());
            // "inner file" is 10 ASCII bytes; inside the container the name uses the platform's
            // separator, not the backslash Put was given.
            Assert.Equal(10, container.GetFileLength("sub" + Path.DirectorySeparatorChar + "inner.txt"));
            Assert.Null(container.GetFileStream("missing"));

            // Bytes that follow the container in its stream are left unread.
            var followed = new MemoryStream();
            written.WriteTo(followed);
            followed.Write(new byte[] { 1, 2, 3 }, 0, 3);
            followed.Position = 0;
            Assert.Equal("top", new StreamReader(new SimpleContainer(followed).GetFileStream("top.txt")).ReadToEnd());

            byte[] bytes = written.ToArray();
            bytes[0] ^= 1;
            // Flipping the low bit of the first byte makes the constructor throw, so a stream
            // whose opening bytes don't match is refused at once.
            Assert.Throws<Exception>(() => new SimpleContainer(new MemoryStream(bytes)));
        }

        /// <summary>
        /// A stream that gives at most 100 bytes a Read, as a network stream may.
        /// </summary>
        class TrickleStream : MemoryStream
        {
            public TrickleStream(byte[] data) : base(data) { }

            public override int Read(byte[] buffer, int offset, int count)
            {
                // Capping each Read at 100 bytes means the test's 2500 bytes take at least 25
                // reads, so WriteTo must keep reading rather than stop after one short read.
                return base.Read(buffer, offset, Math.Min(count, 100));
            }
        }

        [Fact]
        public void StreamWriteToCopiesAStreamThatGivesShortReads()
        {
            byte[] data = new byte[2500];
            new Random(1).NextBytes(data);
            var output = new MemoryStream();
            UpdaterClassLibrary.Streaming.StreamExtention.WriteTo(new TrickleStream(data), output);
            Assert.Equal(data, output.ToArray());
        }

        [Fact]
        public void CustomizationSlotHoldsNoAddressUntilPatched()
        {
            Assert.Null(CustomPacksHelper.GetCustomizationAddr());

            byte[] exe = File.ReadAllBytes(typeof(Program).Assembly.Location);
            var patched = new MemoryStream(exe);
            CustomPacksHelper.SetCustomizationAddr(patched, "http://127.0.0.1:1/custom/");
            string text = Encoding.ASCII.GetString(patched.ToArray());
            Assert.Contains("%=%=%=%=%=%=%=%=http://127.0.0.1:1/custom/|", text);
            // The address is written inside the existing slot of the in-memory copy, so the bytes
            // keep their length.
            Assert.Equal(exe.Length, patched.Length);
        }

        [Fact]
        public void ShortcutIsWrittenInTheShellLinkLayout()
        {
            string file = Path.Combine(ServerFixture.NewGameDir(), "Game.lnk");
            new Shortcut { Path = @"C:\Game\hl.exe", Arguments = "-game cstrike", IconLocation = @"C:\Game\game.ico", IconID = 2, WorkingDirectory = @"C:\Game" }.Save(file);

            var br = new BinaryReader(File.OpenRead(file));
            // A shell link file starts with its header size, 76 (0x4C), and then the fixed class
            // ID.
            Assert.Equal(0x4C, br.ReadInt32());
            Assert.Equal(new Guid("00021401-0000-0000-C000-000000000046"), new Guid(br.ReadBytes(16)));
            // Flags HasLinkInfo 0x02, HasWorkingDir 0x10, HasArguments 0x20, HasIconLocation 0x40
            // and IsUnicode 0x80; without the ID-list flag 0x01, the link info starts right after
            // the header at 76.
            Assert.Equal(0x02u | 0x10 | 0x20 | 0x40 | 0x80, br.ReadUInt32());
            br.BaseStream.Position = 56;
            // Offset 56 of the header holds the icon index, the IconID 2 set above.
            Assert.Equal(2, br.ReadInt32());

            br.BaseStream.Position = 76;
            int linkInfoSize = br.ReadInt32();
            br.BaseStream.Position = 76 + 16;
            // Offset 16 of the link info holds the local base path's offset, counted from the
            // start of the link info; the path is an ANSI string ended by a zero byte.
            br.BaseStream.Position = 76 + br.ReadInt32();
            var basePath = new StringBuilder();
            for (char c; (c = (char)br.ReadByte()) != 0; )
                basePath.Append(c);
            Assert.Equal(@"C:\Game\hl.exe", basePath.ToString());

            br.BaseStream.Position = 76 + linkInfoSize;
            foreach (string expected in new[] { @"C:\Game", "-game cstrike", @"C:\Game\game.ico" })
                Assert.Equal(expected, Encoding.Unicode.GetString(br.ReadBytes(br.ReadUInt16() * 2)));
            // Four zero bytes end the extra data, and nothing may follow them.
            Assert.Equal(0, br.ReadInt32());
            Assert.Equal(br.BaseStream.Length, br.BaseStream.Position);
            br.Close();
        }

        [Fact]
        public void CmdLineParserReadsValuesAndStripsQuotes()
        {
            string[] saved = CmdLineParser.Parameters;
            try
            {
                CmdLineParser.Parameters = new[] { "HLClientUpdater.exe", "-workdir", "\"C:\\Game\"", "-silent", "-gamepid" };
                Assert.Equal("C:\\Game", CmdLineParser.GetParamValue("-workdir"));
                Assert.True(CmdLineParser.HaveParameter("-silent"));
                Assert.False(CmdLineParser.HaveParameter("-autoupdate"));
                // A switch given last with no value after it yields null, and quotes around a
                // value are dropped.
                Assert.Null(CmdLineParser.GetParamValue("-gamepid"));
            }
            finally
            {
                CmdLineParser.Parameters = saved;
            }
        }

        [Fact]
        public void LCoreFallsBackToEnglishAndToAnEmptyString()
        {
            Assert.Equal("Next ->", LCore.GetString("MFRM: NEXT"));
            // An unknown key gives an empty string, not null and not the key.
            Assert.Equal("", LCore.GetString("NO SUCH KEY"));
        }
    }
}
