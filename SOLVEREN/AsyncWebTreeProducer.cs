using Microsoft.SharePoint;
using System;
using System.IO;
using System.Threading;

namespace SOLVEREN
{
    /// <summary>
    /// Background producer that walks each target's web tree on its own thread and pushes the URL
    /// of every web into a shared blocking queue for the file producer.
    /// </summary>
    internal class AsyncWebTreeProducer
    {
        private Thread enumThread; // Thread that produces web urls
        private string[] targets; // Urls to walk
        private BlockingQueue<string> webUrls; // Queue for produced web urls
        private DateTime? modifiedSince;

        /// <summary>
        /// Constructs the async producer
        /// </summary>
        /// <param name="targets">Target web urls to walk</param>
        /// <param name="webUrls">Queue for placing web urls</param>
        /// <param name="modifiedSince">Webs whose last item was modified before this are left out</param>
        public AsyncWebTreeProducer(string[] targets, BlockingQueue<string> webUrls, DateTime? modifiedSince)
        {
            this.targets = targets;
            this.webUrls = webUrls;
            this.modifiedSince = modifiedSince;
        }

        /// <summary>
        /// Start producer thread
        /// </summary>
        public void Start()
        {
            enumThread = new Thread(EnumThreadProc);
            enumThread.Start();
        }

        /// <summary>
        /// Thread entry point. No exception escapes, and the queue is always completed so the
        /// file producer stops waiting.
        /// </summary>
        private void EnumThreadProc()
        {
            try
            {
                foreach (string target in targets)
                {
                    try
                    {
                        using (WebTreeEnumerator webEnumerator = new WebTreeEnumerator(target))
                        {
                            foreach (SPWeb web in webEnumerator)
                            {
                                if (modifiedSince == null || web.LastItemModifiedDate >= modifiedSince)
                                {
                                    webUrls.Enqueue(web.Url);
                                }
                            }
                        }
                    }
                    catch (FileNotFoundException e)
                    {
                        Logger.LogError(REPORT_ERROR_CODE.UNKNOWN_TARGET, target, e);
                    }
                    catch (UnauthorizedAccessException e)
                    {
                        Logger.LogError(REPORT_ERROR_CODE.NOT_AUTHORIZED, target, e);
                    }
                }
            }
            catch (QueueCompleteException)
            {
                // The producer has been stopped
                Logger.LogToFile("AsyncWebTreeProducer thread has terminated because the target queue was closed.", Logger.Verbosity.info);
            }
            catch (Exception e)
            {
                Logger.LogError(REPORT_ERROR_CODE.INTERNAL_ERROR, null, e);
            }
            finally
            {
                webUrls.CompleteAdding();
            }
        }
    }
}
