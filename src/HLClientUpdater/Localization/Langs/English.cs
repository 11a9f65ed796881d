/*
 * Supplies English UI strings looked up by an identifier key, grouped by screen prefixes such as
 * MFRM, INIT, PREP and UPD. The table is built lazily on the first lookup and reused afterwards,
 * and a key that is absent yields null rather than an exception. The two name methods and the LCID
 * check let the class be offered as a selectable language.
 */
using System;
using System.Collections.Generic;

namespace HLClientUpdater.Localization.Langs
{
    public static class English
    {
        /// <summary>
        /// Null until the first GetTranslatedString call; Init creates and fills it once.
        /// </summary>
        private static Dictionary<string, string> Data;

        /// <summary>
        /// Each key may appear only once, because Dictionary.Add throws on a duplicate; Data is
        /// already assigned by then, so later Init calls would return early and leave the table
        /// partly filled.
        /// </summary>
        private static void FillData()
        {
            //MainForm
            Data.Add("MFRM: UPDATE OPTIONS", "Update Options");
            Data.Add("MFRM: SELECT GAMES", "Select games for update:");
            Data.Add("MFRM: CREATE BACKUP", "Make Backup");
            Data.Add("MFRM: UPDATE CUSTOM", "Keep customization (models, sounds, etc)");
            Data.Add("MFRM: UPDATE ALL", "Update All Files");
            Data.Add("MFRM: NEXT", "Next ->");
            Data.Add("MFRM: PREV", "<- Prev");
            Data.Add("MFRM: TAB GAMES", "Packages");
            Data.Add("MFRM: TAB UPDATE", "Update");
            Data.Add("MFRM: GAMEPATH", "Game Directory:");
            Data.Add("MFRM: NFILESTOUPDATE", "Total files to update:");
            Data.Add("MFRM: DLSIZE", "Download size:");
            Data.Add("MFRM: SPACENEEDED", "Disk space needed:");
            Data.Add("MFRM: SPACEFREE", "Disk space free:");



            //Initialization
            Data.Add("INIT: INITIALIZATION", "Initialization...");
            Data.Add("INIT: INITIALIZING", "Initializing...");
            Data.Add("INIT: CONNECTING", "Connecting to update servers...");
            Data.Add("INIT: DONE", "Done");
            Data.Add("INIT: DOWNLOADING UPDATER", "Downloading new updater...");
            Data.Add("INIT: UPDAVAIL CAPTION", "There are available updates for your games. Do you want to start updater?");
            Data.Add("INIT: UPDAVAIL TITLE", "Auto Updater");

            //Progress Form
            Data.Add("PF: STOP", "Stop");

            //Preparation
            Data.Add("PREP: PROGRESS", "Preparing to update...");
            Data.Add("PREP: RECVDATA", "Receiving update data...");
            Data.Add("PREP: NOTHINGTOUPDATE", "You haven't selected any game");
            // The PKGLOADFAIL and SRCLOADFAIL values contain a {0} composite-format slot that must
            // be filled with string.Format before display.
            Data.Add("PREP: PKGLOADFAIL", "Can't receive update info: Failed to load definition of {0}");
            Data.Add("PREP: SRCLOADFAIL", "Can't receive update info: Failed to load sources of {0}");
            Data.Add("PREP: BUILDINGFILELIST", "Building file list...");
            Data.Add("PREP: CHECKINGFILES", "Checking files...");
            Data.Add("PREP: ALREADYUPD", "Your game is already up-to-date");

            //Update
            Data.Add("UPD: CREATINGBACKUP", "Making backup...");
            Data.Add("UPD: UPDATING", "Updating files...");
            Data.Add("UPD: POSTUPDATE", "Performing post-update actions...");
            Data.Add("UPD: SUCCESS", "Update completed successfully!");
            Data.Add("UPD: HEADER", "Updating...");
        }
        private static void Init()
        {
            if (Data != null) return;
            Data = new Dictionary<string, string>();
            FillData();
        }

        public static string GetTranslatedString(string ident)
        {
            Init();
            string res = null;
            // TryGetValue leaves res null for an unknown key, so a lookup such as "MFRM: UNKNOWN"
            // returns null.
            Data.TryGetValue(ident, out res);
            return res;
        }
        public static string GetLangName()
        {
            return "English";
        }
        public static string GetLangNameEng()
        {
            return "English";
        }

        /// <summary>
        /// Only LCID 2057 matches; every other value returns false.
        /// </summary>
        public static bool IsLCIDSupported(int LCID) { return LCID == 2057; }
    }
}
