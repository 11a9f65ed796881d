using System;
using System.IO;
using System.Net;
using System.Xml.Serialization;
using HLClientUpdater;
using HLClientUpdater.Http;
using UpdaterClassLibrary.Helpers;

namespace UpdaterClassLibrary.Updates.CustomActions
{
    /// <summary>
    /// Downloads RemoteURL to LocalPath under the game folder, only after an update.
    /// </summary>
    public class CA_DownloadFile : CustomAction
    {
        [XmlAttribute]
        public string RemoteURL;
        [XmlAttribute]
        public string LocalPath;
        public override void Execute(UpdateStatus updStat, CA_ExecutingEvent evt)
        {
            if (evt != CA_ExecutingEvent.PostUpdate)
                return;

            // EscapeUriString percent-encodes characters such as spaces but leaves reserved ones
            // like / and ? intact.
            WebResponse response = HttpGetFile.GetWebResponse(Uri.EscapeUriString(RemoteURL), false);
            if (response == null)
                return;

            Stream rdr = response.GetResponseStream();
            if (rdr == null)
                return;
            string filename = updStat.GamePath + "\\" + LocalPath;
            // LocalPath may contain .. segments; the target is dropped unless its full path stays
            // under GamePath.
            if (!IsInsideFolder(updStat.GamePath, filename))
            {
                rdr.Close();
                response.Close();
                return;
            }
            string dir = Path.GetDirectoryName(filename);
            // Creates any missing subfolders of LocalPath.
            Directory.CreateDirectory(dir);
            FileStream fsOutFile = null;
            try
            {
                fsOutFile = new FileStream(filename, FileMode.Create, FileAccess.Write);

                StreamHelper.CopyStream(rdr, fsOutFile);
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                rdr.Close();
                if (fsOutFile != null)
                    fsOutFile.Close();
            }

            return;
        }

        /// <summary>
        /// The trailing separator keeps a sibling such as C:\Game2 from passing as inside C:\Game;
        /// case is ignored as on Windows paths.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string path)
        {
            string root = Path.GetFullPath(baseDir + "\\");
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}
