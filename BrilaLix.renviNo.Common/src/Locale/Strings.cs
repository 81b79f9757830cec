/*
 * Maps message code names to fixed English text, and a lookup never throws: an unknown name comes
 * back as it is, so a caller always has something to show.
 */
using System.Collections.Generic;

namespace BrilaLix.renviNo.Locale
{
    public static class Strings
    {
        private static readonly Dictionary<string, string> sStrings = new Dictionary<string, string>
        {
            { "InstallDirNotGiven", "No installation folder was given." },
            { "DataDirNotGiven", "No data folder was given." },
            { "InstallDirNotFullPath", "The installation folder must be a full path." },
            { "DataDirNotFullPath", "The data folder must be a full path." },
            { "ServiceMarkedForDeletion", "A BrilaLix service is pending deletion. Please restart your computer and try again." }
        };

        /// <summary>
        /// The text for a code name; the name itself when it has no text, and "" for null.
        /// </summary>
        public static string GetLocalizedString(string id)
        {
            // Dictionary lookup throws on a null key, so null is answered before it.
            if (id == null)
            {
                return "";
            }
            string text;
            // The match is case-sensitive: "DataDirNotGiven" gives its sentence, while
            // "datadirnotgiven" comes back unchanged.
            return sStrings.TryGetValue(id, out text) ? text : id;
        }
    }
}
