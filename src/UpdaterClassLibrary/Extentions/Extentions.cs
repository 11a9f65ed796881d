/*
 * Joins the messages of an exception and each of its inner exceptions, outermost first, one per
 * line with no trailing newline. A null exception gives an empty string.
 */
using System;
using System.Linq;
using System.Text;

namespace UpdaterClassLibrary.Extentions
{
    public static class Extentions
    {
        public static string GetFullMessage(Exception exception)
        {
            StringBuilder sb = new StringBuilder();
            for (Exception ex = exception; ex != null; ex = ex.InnerException)
            {
                sb.Append(ex.Message);
                if (ex.InnerException != null)
                {
                    sb.Append(Environment.NewLine);
                }
            }
            return sb.ToString();
        }

    }
}
