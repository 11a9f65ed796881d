/*
 * Holds the shared state of one update run: the pack list and packs, the global and current
 * hosting collections, the files and packages chosen for update, the archives queued for download,
 * byte and disk-space totals, paths, flags and the server browser list. InitSBServers loads that
 * list on first use, falls back to an empty list, and so leaves SBServers non-null.
 */
using System;
using System.Collections.Generic;
using UpdaterClassLibrary.Extensions;
using UpdaterClassLibrary.Updates;
using HLClientUpdater.HardCode;

namespace HLClientUpdater
{
    public class UpdateStatus
    {
        public PackList _packList = new PackList();
        public List<Pack> _packs = new List<Pack>();

        public HostingCollection GlobalHostlist = new HostingCollection();
        public HostingCollection CurrentHostlist = null;

        public Dictionary<String, UpdateFileInfo> FilesForUpdate = new Dictionary<string, UpdateFileInfo>();

        public List<Package> PackagesForDownload = new List<Package>();
        public LinkedList<Archive> ArchivesForDownload = new LinkedList<Archive>();

        public UInt64 BytesToDownload = 0;
        public UInt64 ExtractedSize = 0;

        public Int64 SpaceNeeded = 0;
        public UInt64 BackupSpace = 0;

        public uint NFilesToUpdate = 0;

        public String CustomPackAddr;
        public String GamePath;

        public Boolean NeedBackup;
        public Boolean ForceUpdating;

        public String HeadServerURL { get; set; }

        public HLServersGroupList SBServers = null;

        public String CurrentCountry { get; set; }
        public uint CurrentIp { get; set; }

        public HostingCollection AdHostings = null;
        public HostingGroup UsedHostings = null;

        public SimpleContainer HeadMirror = null;

        public UpdateStatus()
        {
            AdHostings = null;
        }

        public void InitSBServers() // if null than load it
        {
            // GamePath must already be set, because it is passed to the loader; a null result from
            // the loader is replaced just below.
            if (SBServers == null)
                SBServers = ServerBrowser.LoadServers(GamePath, GameType.game_GoldSrc, false);

            if (SBServers == null)
                SBServers = new HLServersGroupList();
        }
    }
}
