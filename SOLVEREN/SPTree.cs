/*
 * Walks SharePoint site hierarchies depth first without recursion, keeping a stack of child
 * collections with a next-index cursor per level. WebTreeEnumerator opens one site from a URL and
 * yields its web and then every descendant web. WebsEnumerator chains one such walk per URL.
 * FilesEnumerator yields a web's root-folder files and then those of every subfolder.
 * WebTreeEnumerator releases the site and root web it opens in Dispose, which its iterator also
 * calls when a walk ends or is left early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.SharePoint;

namespace SOLVEREN
{
    /// <summary>
    /// Iterate all SPWeb objects below target web, including the target itself.
    /// </summary>
    class WebTreeEnumerator : IEnumerable<SPWeb>, IDisposable
    {
        private SPWeb rootWeb;
        private string targetWebURL;
        private Stack<WebInfo> webStack = new Stack<WebInfo>();
        /// <summary>
        /// The site is pushed before the root web, so the top-down stack enumeration in Dispose
        /// closes the web before its site.
        /// </summary>
        private Stack<IDisposable> objsToDispose = new Stack<IDisposable>();

        public WebTreeEnumerator(string targetURL)
        {
            if (null == targetURL)
                throw new ArgumentNullException("targetURL");

            // All trailing slashes are stripped so that the exact Url comparison in GetWeb can
            // match.
            while (targetURL.EndsWith("/"))
                targetURL = targetURL.Remove(targetURL.Length - 1);

            try
            {
                rootWeb = GetWeb(targetURL);
            }
            catch
            {
                // The caller gets no object to dispose, so the site opened so far is released here.
                Dispose();
                throw;
            }
            targetWebURL = targetURL;
        }

        SPWeb GetWeb(string targetURL)
        {
            SPSite site;

            site = new SPSite(targetURL);
            // Pushed before anything can throw, so a failed lock check or Url mismatch still
            // leaves the site for Dispose to release.
            objsToDispose.Push(site);
            SPSiteLockedException.CheckSiteLockedAndThrow(site, false);

            SPWeb web = site.OpenWeb();

            // The != comparison is ordinal, so even a difference in case closes the web and
            // throws; the site stays in objsToDispose.
            if (web.Url != targetURL)
            {
                web.Dispose();
                throw new Exception("Failed to open desired target web: " + targetURL);
            }

            return web;
        }

        /// <summary>
        /// Yields in depth-first preorder. Example: root with children A (child A1) and B gives
        /// root, A, A1, B. A is taken at index 0 and A.Webs is pushed. A1 adds nothing. A.Webs is
        /// then exhausted and popped, and B is taken at index 1.
        /// </summary>
        public IEnumerator<SPWeb> GetEnumerator()
        {
            try
            {
                if (null == rootWeb)
                    rootWeb = GetWeb(targetWebURL);

                // An abandoned earlier walk can leave entries here.
                webStack.Clear();
                webStack.Push(new WebInfo(rootWeb.Webs));
                objsToDispose.Push(rootWeb);

                yield return rootWeb;
                rootWeb = null;     // if caller is holding on to it... oh well, libs are supposed to call Dispose but callers often do not

                while (0 < webStack.Count)
                {
                    WebInfo curWebInfo = webStack.Peek();

                    if (curWebInfo.collection.Count > curWebInfo.nextChildIndex)
                    {
                        // Each child is disposed as soon as the caller asks for the next item or
                        // stops, so a yielded child must not be kept.
                        using (SPWeb web = curWebInfo.collection[curWebInfo.nextChildIndex])
                        {
                            ++curWebInfo.nextChildIndex;

                            SPWebCollection wc = web.Webs;
                            if (0 < wc.Count)
                                webStack.Push(new WebInfo(wc));

                            yield return web;
                        }
                    }
                    else
                        webStack.Pop();
                }
            }
            finally
            {
                // Also runs when a foreach is left early, because disposing the iterator executes
                // finally blocks.
                Dispose();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()     // for C#2
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
            foreach (IDisposable o in objsToDispose)
                o.Dispose();

            objsToDispose.Clear();

            // Covers a root opened by the constructor but never enumerated, which is not yet in
            // objsToDispose.
            if (null != rootWeb)
                rootWeb.Dispose();
            // Cleared so that a later enumeration reopens the root instead of walking a disposed web.
            rootWeb = null;
        }

        /// <summary>
        /// The child collection being walked, and the index of the next child to open.
        /// </summary>
        class WebInfo
        {
            public SPWebCollection collection;
            public int nextChildIndex;

            public WebInfo(SPWebCollection webs)
            {
                collection = webs;
            }
        }
    }

    /// <summary>
    /// Enumerate all SPWeb objects below multiple targets, including the targets
    /// </summary>
    class WebsEnumerator : IEnumerable<SPWeb>
    {
        private string[] targets;
        private bool disposeWebs;

        public WebsEnumerator(string[] targetURLs, bool disposeWebs)
        {
            if (null == targetURLs)
                throw new ArgumentNullException("targetURLs");

            this.disposeWebs = disposeWebs;
            targets = targetURLs;
        }

        /// <summary>
        /// Targets are walked in array order. Each using block releases its site before the next
        /// target opens. A target that fails to open throws here, after earlier webs were already
        /// yielded.
        /// </summary>
        public IEnumerator<SPWeb> GetEnumerator()
        {
            foreach (string target in targets)
            {
                using (WebTreeEnumerator webIter = new WebTreeEnumerator(target))
                {
                    foreach (SPWeb web in webIter)
                        yield return web;
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()     // for C#2
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Enumerator for SPFile objects from a given SPWeb object. File and other collections are cached but collections are cached for only the current folder.
    /// </summary>
    class FilesEnumerator : IEnumerable<SPFile>
    {
        private SPFolder rootFolder;
        private Stack<FolderInfo> folderStack = new Stack<FolderInfo>();

        public FilesEnumerator(SPWeb webSite)
        {
            if (null == webSite)
                throw new ArgumentNullException("webSite");

            rootFolder = webSite.RootFolder;
        }

        /// <summary>
        /// Copies the collection into an array sized by its Count, so a folder's file list is fixed
        /// before any of its files is yielded.
        /// </summary>
        SPFile[] GetFilesAsArray(SPFileCollection fileCollection)
        {
            SPFile[] files = new SPFile[fileCollection.Count];
            int i = 0;
            foreach (SPFile file in fileCollection)
                files[i++] = file;

            return files;
        }

        /// <summary>
        /// Each folder's files come out right after the folder is taken and before its subfolders,
        /// which are pushed and visited on later passes. Unlike WebTreeEnumerator, nothing is
        /// disposed here.
        /// </summary>
        public IEnumerator<SPFile> GetEnumerator()
        {
            folderStack.Clear();
            folderStack.Push(new FolderInfo(rootFolder.SubFolders));

            SPFile[] curFiles = GetFilesAsArray(rootFolder.Files);

            foreach (SPFile file in curFiles)
                yield return file;

            curFiles = null;

            while (0 < folderStack.Count)
            {
                FolderInfo curFolderInfo = folderStack.Peek();

                if (curFolderInfo.collection.Count > curFolderInfo.nextChildIndex)
                {
                    SPFolder folder = curFolderInfo.collection[curFolderInfo.nextChildIndex];
                    ++curFolderInfo.nextChildIndex;

                    SPFolderCollection fc = folder.SubFolders;
                    if (0 < fc.Count)
                        folderStack.Push(new FolderInfo(fc));

                    curFiles = GetFilesAsArray(folder.Files);

                    foreach (SPFile file in curFiles)
                        yield return file;
                }
                else
                    folderStack.Pop();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()     // for C#2
        {
            return GetEnumerator();
        }

        class FolderInfo
        {
            public SPFolderCollection collection;
            public int nextChildIndex;

            public FolderInfo(SPFolderCollection folders)
            {
                collection = folders;
            }
        }
    }
}
