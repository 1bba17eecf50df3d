using Microsoft.SharePoint;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SOLVEREN
{
    /// <summary>
    /// Background producer that walks each root URL on its own thread and pushes file records into
    /// a shared blocking queue for consumers.
    /// </summary>
    internal class AsyncFileProducerSql : IDisposable
    {
        private Thread enumThread; // Thread that produces files
        private BlockingQueue<FileMetadataSql> targetQueue; // Queue for produced files
        private String[] rootUrls; // Urls to produce from
        private bool isFinished; // End flag
        private bool oldVersions;
        private DateTime? scanModifiedSince;

        private Exception threadTerminatingException; // Thread is not allowed to throw exceptions, place there caught exception and set threadTerminated flag

        public bool IsFinished { get { return isFinished; } }
        public Exception ThreadTerminatingException { get { return threadTerminatingException; } }

        /// <summary>
        /// Constructs the async producer
        /// </summary>
        /// <param name="rootUrls">Urls to enumerate from</param>
        /// <param name="targetQueue">Queue for placing files</param>
        /// <param name="scanModifiedSince">Last time when scan completed</param>
        /// <param name="oldVersions">Whether old versions should be scanned (ignored when scanModifiedSince == null)</param>
        public AsyncFileProducerSql(String[] rootUrls, BlockingQueue<FileMetadataSql> targetQueue, bool oldVersions, DateTime? scanModifiedSince = null)
        {
            if (rootUrls == null) throw new ArgumentNullException("rootUrls");
            if (rootUrls.Length == 0) throw new ArgumentException("rootUrls");
            if (targetQueue == null) throw new ArgumentNullException("targetQueue");

            this.rootUrls = rootUrls;
            this.targetQueue = targetQueue;
            this.oldVersions = oldVersions;
            this.scanModifiedSince = scanModifiedSince;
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
        /// Stop producing files, while keeping the produced
        /// </summary>
        public void Stop()
        {
            targetQueue.CompleteAdding();
        }

        /// <summary>
        /// Waits till files enumerating thread terminates
        /// </summary>
        public void WaitForFinish()
        {
            if(enumThread == null) throw new InvalidOperationException("Producer has not been started yet");
            enumThread.Join();
        }

        /// <summary>
        /// Thread entry point. No exception escapes: a failure is kept in
        /// ThreadTerminatingException, and the queue is always completed so consumers stop waiting.
        /// </summary>
        private void EnumThreadProc()
        {
            try
            {
                _EnumThreadProc();
            }
            catch (QueueCompleteException)
            {
                // The producer has been stopped
                Logger.LogToFile("AsyncFileProducer thread has terminated because the target queue was closed.", Logger.Verbosity.info);
            }
            catch (Exception exc)
            {
                threadTerminatingException = exc;
            }
            finally
            {
                // Completing here lets a blocked consumer see the end of data even when
                // enumeration failed; isFinished is set only after that.
                targetQueue.CompleteAdding();
                isFinished = true;
            }
        }

        private void _EnumThreadProc()
        {
            // A failure on one URL is logged and the loop moves on to the next, so one bad site
            // does not end the whole enumeration. Exception types not caught here end the thread.
            foreach (string url in rootUrls)
            {
                try
                {
                    // With oldVersions set, stored versions are listed along with the current
                    // files.
                    if (oldVersions)
                        SqlUtil.GetWebFilesAndVersionsList(url, targetQueue, scanModifiedSince);
                    else
                        SqlUtil.GetWebFilesList(url, targetQueue, scanModifiedSince);
                }
                catch (UriFormatException e)
                {
                    Logger.LogError(REPORT_ERROR_CODE.UNKNOWN_TARGET, url, e, null);
                }
                catch (System.IO.FileNotFoundException e)
                {
                    Logger.LogError(REPORT_ERROR_CODE.UNKNOWN_TARGET, url, e, null);
                }
                catch (UnauthorizedAccessException e)
                {
                    Logger.LogError(REPORT_ERROR_CODE.NOT_AUTHORIZED, url, e, null);
                }
                catch (SPException e)
                {
                    /* "Microsoft.SharePoint.SPException: The Web Application associated with this site is not running." */
                    Logger.LogError(REPORT_ERROR_CODE.ACCESS_DENIED, url, e, null);
                }
                catch (InvalidOperationException e)
                {
                    // InvalidOperationException from the lister is reported as a direct SQL access
                    // error.
                    Logger.LogError(REPORT_ERROR_CODE.DIRECT_SQL_ACCESS, url, e, null);
                }
                catch (InvalidTargetException e)
                {
                    Logger.LogError(REPORT_ERROR_CODE.UNKNOWN_TARGET, url, e, null);
                }
            }
        }

        /// <summary>
        /// Completes the queue and then waits for the thread, so the thread has ended by the time
        /// Dispose returns. Join blocks until the current URL's listing reaches the closed queue or
        /// finishes.
        /// </summary>
        public void Dispose()
        {
            Stop();
            if (enumThread != null)
                enumThread.Join();
        }
    }
}
