/*
 * Finds a slot in the executable's bytes marked by eight consecutive "%=" pairs and writes a
 * customization address right after it, ended by '|'. CalcSelfMD5 overwrites that slot with a
 * fixed value in an in-memory copy of the running executable before hashing, so the hash does not
 * depend on the address stored there. GetCustomizationAddr reads the address back from a resource
 * string.
 */
using System;
using System.Text;
using System.IO;
using System.Windows.Forms;

namespace UpdaterClassLibrary.Helpers
{
    public static class CustomPacksHelper
    {
        public static void SetCustomizationAddr(Stream fs, string Data)
        {
            int Readed, find_addr = 0;
            Data += "|";

            // If the marker never appears, nothing is written.
            while (fs.Length != fs.Position)
            {
                Readed = fs.ReadByte();
                if (Readed == '%')
                {
                    Readed = fs.ReadByte();
                    if (Readed == '=')
                    {
                        // Only back-to-back "%=" pairs count; any other byte resets the count, and
                        // the write starts at the byte after the eighth pair, overwriting what is
                        // there.
                        if (++find_addr == 8)
                        {
                            ASCIIEncoding ae = new ASCIIEncoding();
                            byte[] data;


                            data = ae.GetBytes(Data.ToCharArray());

                            fs.Write(data, 0, data.Length);

                            return;
                        }
                    }
                    else
                        find_addr = 0;
                }
                else
                    find_addr = 0;
            }
        }
        public static string CalcSelfMD5()
        {
            FileStream fs = new FileStream(Application.ExecutablePath, FileMode.Open, FileAccess.Read);

            MemoryStream ms = new MemoryStream((int)fs.Length);
            StreamHelper.CopyStream(fs, ms);
            ms.Seek(0, SeekOrigin.Begin);
            fs.Close();

            StringBuilder sb = new StringBuilder();
            // The 260 '0' characters plus the '|' appended by SetCustomizationAddr fill the slot
            // with a fixed value before hashing.
            sb.Append('0', 260);

            SetCustomizationAddr(ms, sb.ToString());

            ms.Seek(0, SeekOrigin.Begin);
            string chksm_string = FileHelper.GetMD5Hash(ms);
            
            ms.Close();

            return chksm_string;
        }
        public static string GetCustomizationAddr()
        {
            string addr = HLClientUpdater.Resources.CustomPackData.Substring(16);
            addr = addr.Split(new char[] { '|' })[0];

            // A leading '0' is treated as no address set, and null is returned.
            if (addr[0] == '0') return null;
            return addr;
        }
    }
}
