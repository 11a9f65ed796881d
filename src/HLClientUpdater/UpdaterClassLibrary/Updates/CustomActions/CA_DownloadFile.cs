/*
 * Downloads a file after an update and saves it at a path relative to the game folder, with the
 * URL and path read from XML attributes. The target must resolve inside the game folder, or
 * nothing happens. A missing response or stream ends the action silently. A failed write deletes
 * the partial file and rethrows the error.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using System.Net;

namespace HLClientUpdater.UpdaterClassLibrary.Updates.CustomActions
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

            string FilePath = updStat.GamePath + "\\" + LocalPath;
            if (!IsUnderFolder(updStat.GamePath, FilePath))
                return;
            
            WebResponse response;
            // RemoteURL is escaped before the request; a null response skips the download without
            // error.
            if (null == (response = HLClientUpdater.Http.HttpGetFile.GetWebResponse(Uri.EscapeUriString(RemoteURL), false)))
                return;
            Stream stream;
            if (null == (stream = response.GetResponseStream()))
            {
                response.Close();
                return;
            }
            string DirPath = Path.GetDirectoryName(FilePath);
            FileStream fsStream = null;
            // FileMode.Create truncates any existing file at that path.
            try
            {
                Directory.CreateDirectory(DirPath);
                fsStream = new FileStream(FilePath, FileMode.Create, FileAccess.Write);
                HLPackCreator.UpdaterClassLibrary.Helpers.StreamHelper.CopyStream(stream, fsStream);
            }
            catch (Exception)
            {
                // fsStream is non-null only if the file was opened, so a file the code never
                // created is not deleted.
                if (fsStream != null)
                {
                    try { fsStream.Close(); } catch (Exception) { }
                    File.Delete(FilePath);
                }
                throw;
            }
            finally
            {
                // Runs on success and failure alike. fsStream may be closed a second time here
                // after the catch, which FileStream allows.
                stream.Close();
                response.Close();
                if (fsStream != null)
                    fsStream.Close();
            }
        }

        /// <summary>
        /// Works like the shortcut action's check: a trailing separator and a case-insensitive
        /// prefix match.
        /// </summary>
        private static bool IsUnderFolder(string basePath, string filePath)
        {
            string baseFull = Path.GetFullPath((basePath ?? "").TrimEnd('\\', '/') + "\\");
            string full = Path.GetFullPath(filePath);
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }
    }
}
