using System;
using System.Text.RegularExpressions;

namespace SOLVEREN
{
    internal class TooManyScanErrorsException : Exception
    {
        public TooManyScanErrorsException()
        {
        }
    }

    public static class ScanCrawlerCommon
    {
        public static string StripSPLoginPrefix(string loginWithPrefix)
        {
            string login = loginWithPrefix;
            // Example: "i:0#.w|abc" matches "i:0#.w|" and yields "abc"; an optional following
            // pipe-terminated segment is removed too.
            string pat = @"^[ic]\:0..[wsmrtcf]\|([^\|]*\|)?";
            Match m = Regex.Match(login, pat, RegexOptions.IgnoreCase); // Match the regular expression pattern against a text string.
            if (m.Success)
            {
                // The ^ anchor puts the match at index 0, so its length is the prefix length.
                login = login.Substring(m.Value.Length);
            }

            return login;
        }
    }
}
