/*
 * Creates a Windows shortcut file after an update, as an action whose fields are read from XML
 * attributes. The shortcut goes on the desktop or under the game folder, depending on Location. A
 * link whose resolved path leaves that base folder is not created. The target, arguments, icon and
 * working directory are all taken relative to the game path in the update status. Any failure
 * while building or saving the link is swallowed.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using System.Windows.Forms;

namespace HLClientUpdater.UpdaterClassLibrary.Updates.CustomActions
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
            // Does nothing for any event except PostUpdate.
            if (evt != CA_ExecutingEvent.PostUpdate)
                return;

            string ShortcutPath = ShortcutName;
            string scBaseDir = null;
            // For any other Location value, scBaseDir stays null, ShortcutName is used as given
            // and no containment check runs.
            switch (Location)
            {
                case ShortcutLocation.Desktop:
                    scBaseDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    ShortcutPath = scBaseDir + "\\" + ShortcutPath;
                    break;
                case ShortcutLocation.GameDir:
                    scBaseDir = updStat.GamePath;
                    ShortcutPath = updStat.GamePath + "\\" + ShortcutPath;
                    break;
            }
            // Example: a ShortcutName of ..\x on the desktop resolves above the desktop folder, so
            // the method returns without creating anything.
            if (scBaseDir != null && !IsUnderFolder(scBaseDir, ShortcutPath))
                return;
            // The check is case-sensitive, so a name ending in .LNK still gets .lnk appended.
            if (!ShortcutPath.EndsWith(".lnk"))
                ShortcutPath += ".lnk";

            string scDirPath = Path.GetDirectoryName(ShortcutPath);
            // Creates any subfolders in ShortcutName. This runs outside the try, so an error here
            // reaches the caller.
            Directory.CreateDirectory(scDirPath);

            try
            {
                HLClientUpdater.UpdaterClassLibrary.Helpers.Shortcut shortcut = new HLClientUpdater.UpdaterClassLibrary.Helpers.Shortcut();
                shortcut.Path = updStat.GamePath + "\\" + Target;
                shortcut.Arguments = Parameters;
                if (IconLocation != null && IconLocation != "")
                {
                    shortcut.IconLocation = updStat.GamePath + "\\" + IconLocation;
                    shortcut.IconID = IconIndex;
                }
                // An empty or null WorkingDir yields the game path followed by a backslash.
                shortcut.WorkingDirectory = updStat.GamePath + "\\" + WorkingDir;
                shortcut.Save(ShortcutPath);
            }
            catch (Exception)
            {
            }
        }

        private static bool IsUnderFolder(string basePath, string filePath)
        {
            // The trailing separator keeps C:\Game from matching C:\GameX\a.lnk. The comparison
            // ignores case.
            string baseFull = Path.GetFullPath((basePath ?? "").TrimEnd('\\', '/') + "\\");
            string full = Path.GetFullPath(filePath);
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

    }
}
