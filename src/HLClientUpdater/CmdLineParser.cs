/*
 * Reads the process command line once, on first use, and caches it. It then answers whether an
 * exact token is present and returns the token that follows a given switch, with one pair of
 * surrounding double quotes removed.
 */
using System;

// watch out! the namespace!
namespace HLClientUpdater
{
    public class CmdLineParser
    {
        public static void Init()
        {
            if (Parameters == null)
                Parameters = Environment.GetCommandLineArgs();
        }
        public static bool HaveParameter(string param)
        {
            Init();
            foreach (string s in Parameters)
                if (s == param)
                    return true;
            return false;
        }
        public static string GetParamValue(string param)
        {
            Init();
            // The loop stops one short of the end so that i + 1 is always a valid index. A switch
            // given as the last token therefore yields null, the same as a missing switch.
            for (int i = 0; i < (Parameters.Length - 1); i++)
            {
                if (Parameters[i] == param)
                {
                    string strResult = Parameters[i + 1];
                    int iLen = strResult.Length;
                    if ((iLen >= 2) && (strResult[0] == '"') && (strResult[iLen - 1] == '"'))
                            strResult = strResult.Substring(1, iLen - 2);
                    return strResult;
                }
            }
            return null;
        }
        /// <summary>
        /// Init fills this only while it is null, so a value assigned here before the first query
        /// takes the place of the real command line.
        /// </summary>
        public static string[] Parameters = null;
    }

}
