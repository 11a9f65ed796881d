// Sample data for the update-server stand-in, written with the program's own classes in the
// layout SampleTask and the update stages read: pack list, packs, hostings, packages with their
// sources and the mirrors' package data, the updater copy and a custom server with its head.dat.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using SevenZip.Compression.LZMA;
using UpdaterClassLibrary.Compression;
using UpdaterClassLibrary.Extensions;
using UpdaterClassLibrary.Helpers;
using UpdaterClassLibrary.Net;
using UpdaterClassLibrary.Updates;
using UpdaterClassLibrary.Updates.CustomActions;

namespace UpdateServer
{
    public class SampleData
    {
        public const int BigFileSize = 11 * 1024 * 1024;

        /// <summary>When set, updater/ holds a copy of the exe that differs from the running one.</summary>
        public bool NewerUpdater;

        string _dir;
        string _url;

        public static readonly Type[] PackTypes = { typeof(CA_Favorites_Add), typeof(CA_DownloadFile), typeof(CA_UpdateFileList_Add), typeof(CA_UpdateFileList_Remove), typeof(CA_CreateShortcut) };
        public static readonly Type[] AdTypes = { typeof(Ad_UpdatingBanner), typeof(Ad_SponsoredFavorite), typeof(Ad_ContentProvBanner) };

        /// <summary>
        /// The bytes a sample file holds on the server; a game folder made for a test compares
        /// against these.
        /// </summary>
        public static byte[] Content(string path)
        {
            if (path == @"cstrike\pak0.pak")
            {
                var big = new byte[BigFileSize];
                new Random(16).NextBytes(big);
                return big;
            }
            var sb = new StringBuilder();
            for (int i = 0; sb.Length < 3000 + path.Length * 100; i++)
                sb.Append(path).Append(" line ").Append(i).Append('\n');
            return Encoding.ASCII.GetBytes(sb.ToString());
        }

        public static UpdateFileInfo File(string path, UpdateFileType type)
        {
            return new UpdateFileInfo { Path = path, Type = type };
        }

        public void Write(string dir, string baseUrl)
        {
            _dir = dir;
            _url = baseUrl;
            Directory.CreateDirectory(dir);

            var engine = NewPack("hl1_engine", "Half-Life Engine");
            engine.AutoSelection = true;
            engine.PostUpdateActions.Add(new CA_DownloadFile { RemoteURL = baseUrl + "files/motd.txt", LocalPath = @"valve\motd.txt" });
            var hl = NewPack("hl1_multiplayer", "Half-Life", "hl1_engine");
            hl.DefaultSelected = true;
            hl.PostUpdateActions.Add(new CA_CreateShortcut { Target = "hl.exe", ShortcutName = "Half-Life Multiplayer", Parameters = "-game valve", IconLocation = @"valve\game.ico" });
            hl.PostUpdateActions.Add(new CA_Favorites_Add { ServerName = "Sample Server", ServerAddress = "127.0.0.1:27015", ServerGameDir = "valve", AppId = 70 });
            var cs = NewPack("cstrike_16", "Counter-Strike 1.6", "hl1_engine");
            cs.RadioGroup = "cstrike";
            var csBeta = NewPack("cstrike_beta", "Counter-Strike 1.6 (beta)", "hl1_engine");
            csBeta.RadioGroup = "cstrike";
            var tools = NewPack("hl1_tools", "Half-Life Tools");
            tools.Hidden = true;
            Save(engine, "packs/" + engine.FileName, CompressionType.LzmaCS, PackTypes);
            Save(hl, "packs/" + hl.FileName, CompressionType.None, PackTypes);
            Save(cs, "packs/" + cs.FileName, CompressionType.LzmaC, PackTypes);
            Save(csBeta, "packs/" + csBeta.FileName, CompressionType.None, PackTypes);

            WritePackage("hl1_engine.1", 0, new[] {
                Arc(CompressionType.None, File("hl.exe", UpdateFileType.Regular), File(@"update\version.txt", UpdateFileType.Regular)),
                Arc(CompressionType.LzmaCS, File(@"valve\gfx.wad", UpdateFileType.Regular), File(@"valve\models\player.mdl", UpdateFileType.Customization), File(@"valve\config.cfg", UpdateFileType.Customization)) },
                new UpdateFileInfo { Path = @"valve\old.dll", Action = UpdateFileAction.Delete, Type = UpdateFileType.Regular });
            WritePackage("hl1_multiplayer.1", 0, new[] {
                Arc(CompressionType.LzmaC, File(@"valve\maps\crossfire.bsp", UpdateFileType.Regular), File(@"valve\game.ico", UpdateFileType.Regular)) });
            WritePackage("cstrike_16.1", 0, new[] {
                Arc(CompressionType.LzmaCS, File(@"cstrike\liblist.gam", UpdateFileType.Regular), File(@"cstrike\game.ico", UpdateFileType.Regular)),
                Arc(CompressionType.None, File(@"cstrike\pak0.pak", UpdateFileType.Regular)) });
            WritePackage("cstrike_beta.1", 0, new[] { Arc(CompressionType.None, File(@"cstrike\liblist.gam", UpdateFileType.Regular)) });
            WritePackage("hl1_tools.1", 0, new[] { Arc(CompressionType.None, File(@"tools\readme.txt", UpdateFileType.Regular)) });

            var packs = new[] { engine, hl, cs, csBeta, tools };
            var list = new PackList { Name = "_current" };
            foreach (var p in packs)
                list.PackFiles.Add(new PackFile(p) { PackFileName = p.FileName });
            Save(list, "_current.packList", CompressionType.None);
            // The hidden pack comes from the pack collection, the others from packs/.
            var collection = new PackCollection();
            collection.Packs.Add(tools);
            Save(collection, "_current.packCollection", CompressionType.LzmaCS, PackTypes);
            Save(Hostings(null), "_current.hostingList", CompressionType.LzmaC, AdTypes);

            Directory.CreateDirectory(Path.Combine(dir, "files"));
            System.IO.File.WriteAllText(Path.Combine(dir, "files", "motd.txt"), "Welcome to the sample server.\n");
            using (var banner = new Bitmap(468, 60))
                banner.Save(Path.Combine(dir, "files", "banner.png"), ImageFormat.Png);

            WriteUpdater();
            WriteCustom();
        }

        static Pack NewPack(string name, string displayName, string dependsOn = null)
        {
            var p = new Pack { InternalName = name, DisplayName = displayName, Version = "1.0", Description = displayName, UpdateDate = new DateTime(2026, 1, 1) };
            p.PostUpdateActions = new List<CustomAction>();
            p.PackPackages.Add(new PackPackage { PackageFullName = name + ".1" });
            if (dependsOn != null)
                p.Dependences.Add(new PackDependence { PackName = dependsOn });
            return p;
        }

        static KeyValuePair<CompressionType, Archive> Arc(CompressionType compression, params UpdateFileInfo[] files)
        {
            var a = new Archive();
            a.Files.AddRange(files);
            return new KeyValuePair<CompressionType, Archive>(compression, a);
        }

        /// <summary>
        /// The package's data is its archives one after another, each one CompressionHelper
        /// stream of its files' bytes; mirror1 serves it whole, mirror2 in two blocks.
        /// </summary>
        void WritePackage(string fullName, int depLevel, KeyValuePair<CompressionType, Archive>[] archives, params UpdateFileInfo[] deleteFiles)
        {
            int dot = fullName.LastIndexOf('.');
            var pkg = new Package { Name = fullName.Substring(0, dot), Version = fullName.Substring(dot + 1), DepLevel = depLevel, UpdateDate = new DateTime(2026, 1, 1) };
            var data = new MemoryStream();
            foreach (var pair in archives)
            {
                var unpacked = new MemoryStream();
                foreach (var f in pair.Value.Files)
                {
                    byte[] content = Content(f.Path);
                    f.Start = (ulong)unpacked.Position;
                    f.Size = (ulong)content.Length;
                    f.MD5 = FileHelper.GetMD5Hash(new MemoryStream(content));
                    unpacked.Write(content, 0, content.Length);
                }
                unpacked.Position = 0;
                pair.Value.Start = (ulong)data.Position;
                data.WriteByte((byte)pair.Key);
                if (pair.Key == CompressionType.None)
                    unpacked.CopyTo(data);
                else
                    LzmaCSHelper.Encode(unpacked, data, null);
                pair.Value.End = (ulong)data.Position - 1;
                pkg.Archives.Add(pair.Value);
            }
            pkg.DeleteFiles.AddRange(deleteFiles);
            Save(pkg, "packages/" + pkg.FileName, CompressionType.LzmaCS);

            byte[] bytes = data.ToArray();
            int half = bytes.Length / 2;
            Directory.CreateDirectory(Path.Combine(_dir, "mirror"));
            System.IO.File.WriteAllBytes(Path.Combine(_dir, "mirror", fullName + ".dat"), bytes);
            System.IO.File.WriteAllBytes(Path.Combine(_dir, "mirror", fullName + ".dat.0"), Slice(bytes, 0, half));
            System.IO.File.WriteAllBytes(Path.Combine(_dir, "mirror", fullName + ".dat.1"), Slice(bytes, half, bytes.Length - half));

            var sources = new PkgHostingList { Name = fullName };
            var local = new PkgHosting { Name = "mirror_local" };
            local.Blocks.Add(new Block { Start = 0, Size = (ulong)bytes.Length, Url = _url + "mirror1/" + fullName + ".dat" });
            var random = new PkgHosting { Name = "mirror_random" };
            random.Blocks.Add(new Block { Start = 0, Size = (ulong)half, Url = _url + "mirror2/" + fullName + ".dat.0" });
            random.Blocks.Add(new Block { Start = (ulong)half, Size = (ulong)(bytes.Length - half), Url = _url + "mirror2/" + fullName + ".dat.1" });
            sources.PkgHostings.Add(local);
            sources.PkgHostings.Add(random);
            Save(sources, "packages/" + sources.FileName, CompressionType.None);
        }

        static byte[] Slice(byte[] src, int start, int len)
        {
            var r = new byte[len];
            Array.Copy(src, start, r, 0, len);
            return r;
        }

        /// <summary>
        /// mirror_local is matched by the subnet 127.0.0.0/8 and carries the ads; mirror_random
        /// is chosen by its random factor, and by a custom server's sponsoring.
        /// </summary>
        HostingList Hostings(string customLink)
        {
            var local = new Hosting { Name = "mirror_local", RandomFactor = 0, CheckIPRanges = true, Sponsoring = new List<HostingSponsorData>() };
            local.Ads.Add(new Ad_UpdatingBanner { AdIdent = "banner", BannerUrl = _url + "files/banner.png" });
            local.Ads.Add(new Ad_SponsoredFavorite { AdIdent = "favorite", ServerName = "Sponsored Server", ServerAddress = "127.0.0.1:27016", ServerGameDir = "cstrike", AppId = 10 });
            local.Ads.Add(new Ad_ContentProvBanner { AdIdent = "provider", Url = _url + "files/banner.png" });
            var nodes = new List<AdvisermentNode>();
            foreach (var ad in local.Ads)
                nodes.Add(new AdvisermentNode { AdIdent = ad.AdIdent });
            local.Subnets.Add(new HostingSubnet { RandomFactor = 10, subnet = new Subnet { CIDRNotation = "127.0.0.0/8" }, AdNodes = nodes });

            var random = new Hosting { Name = "mirror_random", RandomFactor = 5, Sponsoring = new List<HostingSponsorData>() };
            if (customLink != null)
                random.Sponsoring.Add(new HostingSponsorData { CustomLink = customLink, RandomFactor = 3, AdNodes = new List<AdvisermentNode>() });
            var disabled = new Hosting { Name = "mirror_old", RandomFactor = 1, Disabled = true, Sponsoring = new List<HostingSponsorData>() };

            var list = new HostingList { Name = "_current" };
            list.Hostings.Add(local);
            list.Hostings.Add(random);
            list.Hostings.Add(disabled);
            return list;
        }

        void Save(XmlSerializeable obj, string path, CompressionType compression, params Type[] extraTypes)
        {
            path = Path.Combine(_dir, path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (compression == CompressionType.None)
            {
                obj.Save(path, compression, extraTypes);
                return;
            }
            var xml = new MemoryStream();
            obj.Save(xml, CompressionType.None, extraTypes);
            xml.Position = 0;
            using (var f = System.IO.File.Create(path))
            {
                f.WriteByte((byte)compression);
                LzmaCSHelper.Encode(xml, f, null);
            }
        }

        /// <summary>
        /// updater/ holds a copy of the program and its MD5 as CustomPacksHelper.CalcSelfMD5
        /// computes it; a newer one is the copy with bytes added at its end.
        /// </summary>
        void WriteUpdater()
        {
            string exe = typeof(Pack).Assembly.Location;
            byte[] bytes = System.IO.File.ReadAllBytes(exe);
            if (NewerUpdater)
                bytes = Concat(bytes, Encoding.ASCII.GetBytes("newer"));
            Directory.CreateDirectory(Path.Combine(_dir, "updater"));
            System.IO.File.WriteAllBytes(Path.Combine(_dir, "updater", "HLClientUpdater.exe"), bytes);

            var ms = new MemoryStream(bytes);
            CustomPacksHelper.SetCustomizationAddr(ms, new string('0', 260));
            ms.Position = 0;
            System.IO.File.WriteAllText(Path.Combine(_dir, "updater", "HLClientUpdater.exe.md5"), FileHelper.GetMD5Hash(ms));
        }

        static byte[] Concat(byte[] a, byte[] b)
        {
            var r = new byte[a.Length + b.Length];
            a.CopyTo(r, 0);
            b.CopyTo(r, a.Length);
            return r;
        }

        /// <summary>
        /// custom/ is a custom server: its own pack in _custom.packList, head.dat with the main
        /// server's lists and packages, and a copy of the program patched with its address.
        /// </summary>
        void WriteCustom()
        {
            string mainDir = _dir, customUrl = _url + "custom/";
            string headDir = Path.Combine(mainDir, "custom-head");
            if (Directory.Exists(headDir))
                Directory.Delete(headDir, true);
            foreach (string f in new[] { "_current.packList", "_current.packCollection" })
                CopyInto(Path.Combine(mainDir, f), Path.Combine(headDir, f));
            foreach (string sub in new[] { "packs", "packages" })
                foreach (string f in Directory.GetFiles(Path.Combine(mainDir, sub)))
                    CopyInto(f, Path.Combine(headDir, sub, Path.GetFileName(f)));

            _dir = headDir;
            Save(Hostings(customUrl), "_current.hostingList", CompressionType.None, AdTypes);

            _dir = Path.Combine(mainDir, "custom");
            var maps = NewPack("custom_maps", "Custom Maps", "hl1_multiplayer");
            Save(maps, "packs/" + maps.FileName, CompressionType.None, PackTypes);
            WritePackage("custom_maps.1", 0, new[] { Arc(CompressionType.LzmaCS, File(@"valve\maps\custom1.bsp", UpdateFileType.Regular)) });
            var list = new PackList { Name = "_custom" };
            list.PackFiles.Add(new PackFile(maps) { PackFileName = maps.FileName });
            Save(list, "_custom.packList", CompressionType.None);
            // The mirrors serve the custom package's data from the main folder.
            foreach (string f in Directory.GetFiles(Path.Combine(_dir, "mirror")))
                CopyInto(f, Path.Combine(mainDir, "mirror", Path.GetFileName(f)));

            var head = new SimpleContainer(headDir);
            foreach (var node in head.FileList.Files)
                node.Name = node.Name.Replace('/', '\\');
            using (var f = System.IO.File.Create(Path.Combine(_dir, "head.dat")))
                head.WriteToStream(f);

            var ms = new MemoryStream(System.IO.File.ReadAllBytes(typeof(Pack).Assembly.Location));
            CustomPacksHelper.SetCustomizationAddr(ms, customUrl);
            System.IO.File.WriteAllBytes(Path.Combine(_dir, "HLClientUpdater.exe"), ms.ToArray());
            _dir = mainDir;
        }

        static void CopyInto(string from, string to)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            System.IO.File.Copy(from, to, true);
        }
    }
}
