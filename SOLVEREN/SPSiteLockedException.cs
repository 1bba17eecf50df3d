using Microsoft.SharePoint;
using System;

namespace SOLVEREN
{
    internal class SPSiteLockedException : Exception
    {
        public string url = null;

        public SPSiteLockedException(string url)
        {
            this.url = url;
        }

        /// <summary>
        /// Throws SPSiteLockedException if either lock check reports the site as locked.
        /// consoleOutput only adds diagnostic lines and does not change the result.
        /// </summary>
        public static void CheckSiteLockedAndThrow(SPSite site, bool consoleOutput = false)
        {
            if (consoleOutput)
            {
                Console.Out.WriteLine(string.Format("   IsReadLocked: {0}", site.IsReadLocked));
            }

            //The IsReadLocked property is false when a site is accessible. It does not correctly indicate whether a site is in use for all sites with a URL exceptions list; for those sites, the IsReadLocked property is true only when the site is locked. You must use the ReadLocked property to inspect the locked status of those sites.
            //The ReadLocked property is true if the site is administratively locked and the user is not a site administrator. The ReadLocked property returns false when the site is not locked (regardless of whether the site is accessible).
            //Available in Microsoft Office SharePoint Server 2007.
            if (site.IsReadLocked)
            {
                throw new SPSiteLockedException(site.Url);
            }
            // Reading ReadLocked can throw SPException, and that case is also treated as a locked
            // site. The SPSiteLockedException thrown inside this block is not an SPException, so
            // it passes through unchanged.
            try
            {
                if (consoleOutput)
                {
                    Console.Out.WriteLine(string.Format("   ReadLocked: {0}", site.ReadLocked));
                    Console.Out.WriteLine(string.Format("   WriteLocked: {0}", site.WriteLocked));
                }

                if (site.ReadLocked)
                {
                    throw new SPSiteLockedException(site.Url);
                }
            }
            catch (Microsoft.SharePoint.SPException)
            {
                throw new SPSiteLockedException(site.Url);
            }
        }
    }
}
