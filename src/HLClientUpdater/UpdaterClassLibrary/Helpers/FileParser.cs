/*
 * Splits a character buffer into tokens, each either a run of non-whitespace characters or the
 * text between double quotes. A single read cursor moves forward across calls to ParseNext, so
 * tokens come out in buffer order and can't be re-read. The buffer comes from an array or from a
 * file; IsInit shows whether the file loaded. Load_StubSection reads tokens forward until the
 * braces balance.
 */
using System;
using System.Linq;
using System.Text;

namespace HLClientUpdater.UpdaterClassLibrary.Helpers
{
    public class FileParser
    {
        private char[] _buf;
        private int _endPos;
        private int _cPos;

        public FileParser(char[] Buffer)
        {
            _buf = Buffer;
            _cPos = 0;
            _endPos = _buf.Length;
        }

        /// <summary>
        /// If the file can't be read, _buf stays null and _endPos stays 0, so ParseNext returns
        /// null at once.
        /// </summary>
        public FileParser(string FileName)
        {
            _buf = UpdatesClassLibrary.Helpers.FileHelper.GetFileContents(FileName);
            if (_buf != null)
            {
                _cPos = 0;
                _endPos = _buf.Length;
            }
        }

        public bool IsInit()
        {
            return (_buf != null);
        }

        public static bool IsSpace(char c)
        {
            // Every control character (tab, CR, LF, NUL) counts as whitespace, as well as the
            // space itself.
            return (c <= ' ');
        }

        public string ParseNext()
        {
            int i;
            StringBuilder next = new StringBuilder();

            while (_cPos < _endPos && IsSpace(_buf[_cPos]))
                _cPos++;

            if (_cPos >= _endPos)
                return null;

            // There are no escapes: the token ends at the next quote, or at the buffer end if the
            // quote is never closed.
            if (_buf[_cPos] == '"')
            {
                _cPos++;
                i = _cPos;

                while (_cPos < _endPos && _buf[_cPos] != '"')
                    _cPos++;

                next.Append(_buf, i, _cPos - i);

                // Steps past the closing quote, so for "ab"cd the next call returns cd.
                if (_cPos < _endPos)
                    _cPos++;

                return next.ToString();
            }
            else
            {
                i = _cPos;

                while (_cPos < _endPos && !IsSpace(_buf[_cPos]))
                    _cPos++;

                next.Append(_buf, i, _cPos - i);

                // Consumes the single delimiter after the token; leading whitespace on the next
                // call is skipped anyway.
                if (_cPos < _endPos)
                    _cPos++;

                return next.ToString();
            }
        }

        public void UnlinkBuffer()
        {
            _buf = null;
        }
        /// <summary>
        /// Nesting starts at 1, so the caller must already have consumed the opening "{". Only
        /// whole tokens "{" and "}" count, quoted ones included. Returns true with the cursor after
        /// the matching "}", or false if input runs out first.
        /// </summary>
        public bool Load_StubSection()
        {
            int Nesting = 1;
            string key;
            for (key = ParseNext(); key != null; key = ParseNext())
            {
                if (key == "{")
                    Nesting++;
                else if (key == "}")
                    Nesting--;
                if (Nesting == 0)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
