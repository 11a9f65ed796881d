/*
 * File and disk utilities: MD5 hashing of files or streams, human-readable size strings, reading a
 * whole text file into a char array, and free-space lookup for the volume a path is on. Reading a
 * file returns null on any error rather than throwing, and that null is how FileParser detects a
 * failed load. The free-space lookup trims a path to its drive or UNC share and asks kernel32
 * about it, returning 0 on failure.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace UpdatesClassLibrary.Helpers
{
    public static class FileHelper
    {
        /// <summary>
        /// Hashes from the stream's current position to its end. Returns 32 uppercase hex digits.
        /// </summary>
        public static string GetMD5Hash(Stream stream)
        {
            StringBuilder res = new StringBuilder();
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            foreach (byte b in md5.ComputeHash(stream))
                res.Append(b.ToString("X2"));
            return res.ToString();
        }

        public static string GetMD5Hash(string filePath)
        {
            using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                return GetMD5Hash(stream);
        }

        /// <summary>
        /// Sizes up to 10240 stay in bytes; below 10 MiB they are shown in truncated KB, below 1
        /// GiB in MB, and above that in GB. Example: 10240 gives "10240 Bytes", 10241 gives "10
        /// KB", 15728640 gives "15 MB". A negative size is formatted from its absolute value, then
        /// a minus is added.
        /// </summary>
        public static String GetTextFileSize(Int64 fsize)
        {
            bool isneg = false;
            if (fsize < 0)
            {
                isneg = true;
                fsize = -fsize;
            }
            string res = "";
            if (fsize <= 10 * 1024)
                res = fsize.ToString() + " Bytes";
            else if (fsize < 10 * 1024 * 1024)
            {
                Int64 numK = fsize / 1024;
                res = numK.ToString() + " KB";
            }
            else if (fsize < (Int64)1024 * 1024 * 1024)
            {
                Int64 numM = fsize / (1024 * 1024);
                res = numM.ToString() + " MB";
            }
            else
            {
                Int64 numG = fsize / (1024 * 1024 * 1024);
                res = numG.ToString() + " GB";
            }
            if (isneg)
                res = "-" + res;
            return res;
        }

        /// <summary>
        /// Any failure, such as a missing file or denied access, returns null instead of throwing.
        /// </summary>
        public static char[] GetFileContents(string FileName)
        {
            try
            {
                using (StreamReader sr = File.OpenText(FileName))
                {
                    return sr.ReadToEnd().ToCharArray();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Examples: \\srv\share\dir becomes \\srv\share\; C:\Games\x becomes C:. A UNC path
        /// without a share name returns 0.
        /// </summary>
        public static UInt64 GetFreeSpace(string sPath)
        {
            string sExtPath = "";
            if (sPath.StartsWith(@"\\"))
            {
                sExtPath = @"\\";
                sPath = sPath.Substring(2);
                string[] sTemp = sPath.Split(@"\".ToCharArray());
                if (sTemp.Length < 2)
                    return 0;
                sExtPath += sTemp[0] + @"\" + sTemp[1] + @"\";
            }
            else
            {
                string[] sTemp = sPath.Split(@"\".ToCharArray());
                if (sTemp.Length < 1)
                    return 0;
                sExtPath = sTemp[0];
            }

            UInt64 uiBytesTotal;
            UInt64 uiBytesFree;
            UInt64 uiBytesUser;
            bool success = HLClientUpdater.UpdaterClassLibrary.Helpers.Kernel32Helper.GetDiskFreeSpaceEx(sExtPath, out uiBytesUser, out uiBytesTotal, out uiBytesFree);
            // Returns the volume's total free bytes, not the amount available to the caller, and 0
            // if the call fails.
            return (!success) ? (UInt64)0 : uiBytesFree;
        }
    }
}
