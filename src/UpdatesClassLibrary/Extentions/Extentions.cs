/*
 * Turns an exception chain into a single text for display.
 */
using System;
using System.Linq;
using System.Text;

namespace UpdatesClassLibrary.Extentions
{
    public static class Extentions
    {
        /// <summary>
        /// Joins the messages from the outermost exception inward, with a newline between each and
        /// none after the last. Example: an outer exception with one inner exception yields "outer"
        /// + NewLine + "inner". A null argument yields an empty string.
        /// </summary>
        public static string GetFullMessage(Exception exception)
        {
            StringBuilder stringBuilder = new StringBuilder();

            for (Exception innerException = exception; innerException != null; innerException = innerException.InnerException)
            {
                stringBuilder.Append(innerException.Message);
                if (innerException.InnerException != null)
                    stringBuilder.Append(Environment.NewLine);
            }

            return stringBuilder.ToString();
        }
    }
}
