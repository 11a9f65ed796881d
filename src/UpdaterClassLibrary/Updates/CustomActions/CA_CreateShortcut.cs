/*
 * Acts as an XML-configured post-update step that writes a Windows .lnk shortcut. The shortcut's
 * target, icon and working directory are resolved against the game folder. Its own file goes on
 * the desktop or in the game folder, according to Location. Except for the folder-creation step,
 * failures while building or saving the shortcut are swallowed.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using HLClientUpdater;
using UpdaterClassLibrary.Helpers;

namespace UpdaterClassLibrary.Updates.CustomActions
{
    public class CA_CreateShortcut : CustomAction
    {
        [XmlAttribute]
        public string Target;

        [XmlAttribute]
        public ShortcutLocation Location;

        [XmlAttribute]
        public string ShortcutName;

        [XmlAttribute]
        public string Parameters;

        [XmlAttribute]
        public string WorkingDir;

        [XmlAttribute]
        public string IconLocation;

        [XmlAttribute]
        public int IconIndex;

        public override void Execute(UpdateStatus updStat, CA_ExecutingEvent evt)
        {
            // Every other executing event is ignored.
            if (evt != CA_ExecutingEvent.PostUpdate)
                return;

            string ShortcutFileName = ShortcutName;
            string baseDir = null;
            // For any other Location value, ShortcutName is used as written and baseDir stays
            // null.
            switch (Location)
            {
                case ShortcutLocation.Desktop: baseDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); ShortcutFileName = baseDir + "\\" + ShortcutFileName; break;
                case ShortcutLocation.GameDir: baseDir = updStat.GamePath; ShortcutFileName = updStat.GamePath + "\\" + ShortcutFileName; break;
            }
            
            // The comparison is case-sensitive, so a name ending in ".LNK" gets a second
            // extension.
            if (!ShortcutFileName.EndsWith(".lnk"))
                ShortcutFileName += ".lnk";

            // The containment check runs only when a base folder was chosen above.
            if ((baseDir != null) && !IsInsideFolder(baseDir, ShortcutFileName))
                return;

            string dir = Path.GetDirectoryName(ShortcutFileName);
            // This call is outside the try block, so a failure to create the folder reaches the
            // caller.
            Directory.CreateDirectory(dir);
            try
            {
                Shortcut sc = new Shortcut();
                sc.Path = updStat.GamePath + "\\" + Target;
                sc.Arguments = Parameters;
                // The icon is set only when a location is given. Otherwise the shortcut keeps its
                // default icon.
                if ((IconLocation != null) && (IconLocation != ""))
                {
                    sc.IconLocation = updStat.GamePath + "\\" + IconLocation;
                    sc.IconID = IconIndex;
                }
                sc.WorkingDirectory = updStat.GamePath + "\\" + WorkingDir;
                sc.Save(ShortcutFileName);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same check as in CA_DownloadFile: the trailing separator stops C:\Game2 from passing as
        /// inside C:\Game.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string path)
        {
            // GetFullPath resolves ".." segments before the comparison, so a name such as ..\x.lnk
            // inside the game folder resolves to its parent and is rejected.
            string root = Path.GetFullPath(baseDir + "\\");
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}
