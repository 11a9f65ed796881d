/*
 * Holds file utilities for the updater. FileParser splits a character buffer, loaded directly or
 * from a text file, into whitespace-separated or double-quoted tokens, and can skip a braced
 * section. FileHelper computes MD5 hashes, formats byte counts for display, reads whole text
 * files, and queries free disk space for a path.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace UpdaterClassLibrary.Helpers
{
    /// <summary>
    /// Reads the buffer forward through _cPos, up to _endPos. For the input  key "a b" }
    /// successive ParseNext calls return "key", "a b", "}", then null.
    /// </summary>
    public class FileParser
    {
        private char[] _buf;
        private int _cPos;
        private int _endPos;

        public FileParser(char[] Buffer)
        {
            _buf = Buffer;
            _cPos = 0;
            _endPos = _buf.Length;
        }

        /// <summary>
        /// If the file cannot be read, _buf stays null and IsInit reports false. _endPos stays 0,
        /// so ParseNext returns null at once.
        /// </summary>
        public FileParser(string FileName)
        {
            _buf = FileHelper.GetFileContents(FileName);
            if (_buf != null)
            {
                _cPos = 0;
                _endPos = _buf.Length;
            }
        }

        public bool IsInit()
        {
            return _buf != null;
        }

        public static bool IsSpace(char c)
        {
            // Every control character, as well as the space, counts as whitespace.
            return (c <= 32);
        }

        public string ParseNext()
        {
            int start;
            StringBuilder sb = new StringBuilder();
            while (_cPos < _endPos && IsSpace(_buf[_cPos]))
                _cPos++;
            if (_cPos >= _endPos)
                return null;
            // There is no escape for quotes inside a quoted token. An unclosed quote takes the
            // rest of the buffer as the token.
            if (_buf[_cPos] == '"')
            {
                _cPos++;
                start = _cPos;
                while (_cPos < _endPos && _buf[_cPos] != '"')
                    _cPos++;
                sb.Append(_buf, start, _cPos - start);
                if (_cPos < _endPos)
                    _cPos++;
                return sb.ToString();
            }
            start = _cPos;
            while (_cPos < _endPos && !IsSpace(_buf[_cPos]))
                _cPos++;
            sb.Append(_buf, start, _cPos - start);
            // One delimiter after the token is consumed, so the next call starts past it.
            if (_cPos < _endPos)
                _cPos++;
            return sb.ToString();
        }

        public void UnlinkBuffer()
        {
            _buf = null;
        }

        /// <summary>
        /// Assumes the opening brace has already been read, so the depth starts at 1. For  a { b }
        /// }  the depth goes 2, 1, 0, and the method returns true after the final brace. It returns
        /// false if the input ends first.
        /// </summary>
        public bool Load_StubSection()
        {
            string str;
            int level = 1;
            while ((str = ParseNext()) != null)
            {
                if (str == "{")
                    level++;
                else if (str == "}")
                    level--;
                if (level == 0)
                    return true;
            }
            return false;
        }

    };

    public static class FileHelper
    {
        public static string GetMD5Hash(Stream stream)
        {
            StringBuilder sb = new StringBuilder();

            MD5 md5Hasher = new MD5CryptoServiceProvider();
            byte[] data = md5Hasher.ComputeHash(stream);
            // Each byte becomes two uppercase hex digits, so the result is always 32 characters.
            foreach (byte b in data)
                sb.Append(b.ToString("X2"));

            return sb.ToString();
        }

        public static string GetMD5Hash(string filePath)
        {
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                return GetMD5Hash(fs);
            }
        }

        /// <summary>
        /// A byte count up to 10240 is shown in bytes, below 10 MiB in whole KB, below 1 GiB in
        /// whole MB, and otherwise in GB, always rounded down. For example, 10241 gives "10 KB" and
        /// 5242880 gives "5120 KB".
        /// </summary>
        public static string GetTextFileSize(long fsize)
        {
            bool negative = false;
            if (fsize < 0)
            {
                negative = true;
                fsize = -fsize;
            }
            String result="";
            if (fsize <= 10 * 1024)
                result = fsize.ToString() + " Bytes";
            else if (fsize < 10 * 1024 * 1024)
            {
                long KBsize = fsize / 1024;
                result = KBsize.ToString() + " KB";
            }
            else if (fsize < 1024 * 1024 * 1024)
            {
                long MBsize = fsize / (1024 * 1024);
                result = MBsize.ToString() + " MB";
            }
            else
            {
                long GBsize = fsize / (1024 * 1024 * 1024);
                result = GBsize.ToString() + " GB";
            }

            if (negative)
                result = "-" + result;
            return result;
        }

        /// <summary>
        /// Any failure, such as a missing file, gives null instead of an exception.
        /// </summary>
        public static char[] GetFileContents(string FileName)
        {
            try
            {
                using (StreamReader sr = File.OpenText(FileName))
                    return sr.ReadToEnd().ToCharArray();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reduces the path to a root for the disk query, and gives the bytes free to this user.
        /// Returns 0 when no root can be formed or the query fails, the same as a full disk.
        /// </summary>
        public static ulong GetFreeSpace(string sPath)
        {
            string sDir = "";
            // For a UNC path such as \\server\share\dir, the root becomes \\server\share\.
            if (sPath.StartsWith(@"\\"))
            {
                sDir = @"\\";
                sPath = sPath.Substring(2);
                
                string[] parts = sPath.Split(new char[] { '\\' });
                if (parts.Length < 2)
                    return 0;

                sDir = sDir + parts[0] + "\\" + parts[1] + "\\";
            }
            else
            {
                string[] parts = sPath.Split(new char[] { '\\' });
                if (parts.Length < 1)
                    return 0;
                // For a local path such as C:\Games\x, the root is the first segment, "C:".
                sDir = parts[0];
            }
            
            ulong free;
            ulong total;
            ulong totalFree;
            if (!Kernel32Helper.GetDiskFreeSpaceEx(sDir, out free, out total, out totalFree))
                return 0;

            return free;
        }

    };
}
