/*
 * Counts a SharePoint web's files recursively: the web's own files plus every file under each
 * top-level folder and its subfolders.
 */
using Microsoft.SharePoint;
using System.Security.Principal;
using Microsoft.Win32;

namespace SOLVEREN
{
    class WebUtil
    {
        public static int FileCount(SPWeb web)
        {
            int count = web.Files.Count;
            foreach (SPFolder folder in web.Folders)
            {
                // The recursive call already includes all nested subfolders, so each file counts
                // once.
                count += FileCount(folder);
            }
            return count;
        }

        public static int FileCount(SPFolder folder)
        {
            int count = folder.Files.Count;
            foreach (SPFolder subfolder in folder.SubFolders)
            {
                count += FileCount(subfolder);
            }
            return count;
        }
    }
}
