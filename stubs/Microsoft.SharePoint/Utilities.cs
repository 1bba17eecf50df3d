// Stand-in for SharePoint's server object model (no real farm here): the URL, setup-path and
// claim helpers that SHPIO calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.SharePoint.Utilities
{
    public static class SPHttpUtility
    {
        /// <summary>
        /// Percent-decodes a URL path as UTF-8; '+' stays as it is. A '%' not followed by two hex
        /// digits is kept, or with strict throws ArgumentException.
        /// </summary>
        public static string UrlPathDecode(string urlPath, bool strict)
        {
            if (urlPath == null || urlPath.IndexOf('%') < 0)
            {
                return urlPath;
            }
            StringBuilder result = new StringBuilder(urlPath.Length);
            List<byte> pending = new List<byte>();
            for (int i = 0; i < urlPath.Length; i++)
            {
                int value;
                if (urlPath[i] == '%' && i + 2 < urlPath.Length && int.TryParse(urlPath.Substring(i + 1, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value))
                {
                    pending.Add((byte)value);
                    i += 2;
                    continue;
                }
                if (urlPath[i] == '%' && strict)
                {
                    throw new ArgumentException("The URL path has a malformed escape at position " + i + ": " + urlPath, nameof(urlPath));
                }
                Flush(pending, result);
                result.Append(urlPath[i]);
            }
            Flush(pending, result);
            return result.ToString();
        }

        private static void Flush(List<byte> pending, StringBuilder result)
        {
            if (pending.Count > 0)
            {
                result.Append(Encoding.UTF8.GetString(pending.ToArray()));
                pending.Clear();
            }
        }
    }

    public static class SPUtility
    {
        /// <summary>
        /// The path below Web Server Extensions\&lt;version&gt; of the common program files folder;
        /// where there is none (Linux), below /usr/share.
        /// </summary>
        public static string GetVersionedGenericSetupPath(string path, int version)
        {
            string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
            if (string.IsNullOrEmpty(common))
            {
                common = "/usr/share";
            }
            string root = Path.Combine(common, "Microsoft Shared", "Web Server Extensions", version.ToString(CultureInfo.InvariantCulture));
            string relative = (path ?? "").Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
            return Path.Combine(root, relative);
        }
    }
}

namespace Microsoft.SharePoint.Administration.Claims
{
    public static class SPClaimProviderManager
    {
        private static readonly Regex EncodedClaim = new Regex(@"^[ic]:0..[a-zA-Z]\|", RegexOptions.CultureInvariant);

        /// <summary>
        /// True for claim-encoded values such as "i:0#.w|contoso\user" or "c:0+.w|s-1-5-...".
        /// </summary>
        public static bool IsEncodedClaim(string value)
        {
            return value != null && EncodedClaim.IsMatch(value);
        }
    }
}
