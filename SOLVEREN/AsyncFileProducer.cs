using Microsoft.SharePoint;
using System;
using System.Threading;

namespace SOLVEREN
{
    /// <summary>
    /// Background producer that takes web urls from one queue and pushes a record of every file of
    /// those webs into another, for the scanning workers.
    /// </summary>
    internal class AsyncFileProducer
    {
        private Thread enumThread; // Thread that produces files
        private BlockingQueue<string> webUrls; // Queue of webs to produce from
        private BlockingQueue<FileMetadata> files; // Queue for produced files
        private DateTime? modifiedSince;
        private volatile bool isFinished; // End flag
        private int processedWebs;

        public bool IsFinished { get { return isFinished; } }
        public int ProcessedWebs { get { return processedWebs; } }

        /// <summary>
        /// Constructs the async producer
        /// </summary>
        /// <param name="webUrls">Queue of web urls to enumerate</param>
        /// <param name="files">Queue for placing files</param>
        /// <param name="modifiedSince">Files last modified before this are left out</param>
        public AsyncFileProducer(BlockingQueue<string> webUrls, BlockingQueue<FileMetadata> files, DateTime? modifiedSince)
        {
            this.webUrls = webUrls;
            this.files = files;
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
        /// Thread entry point. No exception escapes, and the files queue is completed once the web
        /// queue is done, so the workers stop waiting.
        /// </summary>
        private void EnumThreadProc()
        {
            try
            {
                string webUrl;
                while (webUrls.Dequeue(out webUrl))
                {
                    try
                    {
                        using (SPSite site = new SPSite(webUrl))
                        using (SPWeb web = site.OpenWeb())
                        {
                            foreach (SPFile file in new FilesEnumerator(web))
                            {
                                if (modifiedSince == null || file.TimeLastModified >= modifiedSince)
                                {
                                    files.Enqueue(new FileMetadata(webUrl, file.Url));
                                }
                            }
                        }
                    }
                    catch (UnauthorizedAccessException e)
                    {
                        Logger.LogError(REPORT_ERROR_CODE.NOT_AUTHORIZED, webUrl, e);
                    }
                    Interlocked.Increment(ref processedWebs);
                }
            }
            catch (QueueCompleteException)
            {
                // The producer has been stopped
                Logger.LogToFile("AsyncFileProducer thread has terminated because the target queue was closed.", Logger.Verbosity.info);
            }
            catch (Exception e)
            {
                Logger.LogError(REPORT_ERROR_CODE.INTERNAL_ERROR, null, e);
            }
            finally
            {
                files.CompleteAdding();
                isFinished = true;
            }
        }
    }
}
