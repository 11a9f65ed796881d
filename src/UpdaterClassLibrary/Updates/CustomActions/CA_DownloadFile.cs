/*
 * Acts as an XML-configured post-update step that downloads one URL into a path relative to the
 * game folder. The path is first checked to resolve inside that folder. The body is streamed to
 * disk, replacing any existing file. On a copy failure, the partial file is removed and the
 * exception is rethrown. A failed request or a rejected path ends the step quietly.
 */
using System;
using System.IO;
using System.Net;
using System.Xml.Serialization;
using HLClientUpdater;
using HLClientUpdater.Http;
using UpdaterClassLibrary.Helpers;

namespace UpdaterClassLibrary.Updates.CustomActions
{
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

            // Content-Length is not required here, so bodies of unknown length are accepted and
            // streamed in full.
            WebResponse response = HttpGetFile.GetWebResponse(Uri.EscapeUriString(RemoteURL), false);
            if (response == null)
                return;

            Stream rdr = response.GetResponseStream();
            if (rdr == null)
            {
                response.Close();
                return;
            }
            string filename = updStat.GamePath + "\\" + LocalPath;
            // This rejects a LocalPath such as ..\x.dll, which would land outside the game folder.
            if (!IsInsideFolder(updStat.GamePath, filename))
            {
                rdr.Close();
                response.Close();
                return;
            }
            string dir = Path.GetDirectoryName(filename);
            FileStream fsOutFile = null;
            try
            {
                Directory.CreateDirectory(dir);
                fsOutFile = new FileStream(filename, FileMode.Create, FileAccess.Write);

                StreamHelper.CopyStream(rdr, fsOutFile);
            }
            catch (Exception)
            {
                // A partly written file is removed, and the failure reaches the update.
                if (fsOutFile != null)
                {
                    try { fsOutFile.Close(); } catch (Exception) { }
                    // The delete only runs if the output file was opened, so an existing file is
                    // never removed when the failure happened before FileMode.Create replaced it.
                    File.Delete(filename);
                }
                throw;
            }
            finally
            {
                // These run on both the success path and the rethrow path. Closing fsOutFile again
                // after the catch has no further effect.
                rdr.Close();
                response.Close();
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
            // For example, a GamePath of C:\Game gives the root C:\Game\, so C:\Game2\a.txt does
            // not match.
            string root = Path.GetFullPath(baseDir + "\\");
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}
