using System;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using Microsoft.SharePoint;

namespace SOLVEREN
{
    /// <summary>
    /// delegate for callback for processing file
    /// </summary>
    /// <param name="file">file to process</param>
    /// <param name="web">web to which file belongs</param>
    internal delegate void ProcessFileDelegate(SPFile file, SPWeb web);

    /// <summary>
    /// class that manages a worker thread and maintains reference to it 
    /// </summary>
    class WorkerThread
    {
        /// <summary>
        /// queue of siles to work on
        /// </summary>
        private readonly BlockingQueue<FileMetadata> queue;

        /// <summary>
        /// callback for processing file
        /// </summary>
        private readonly ProcessFileDelegate processFileDelegate;

        /// <summary>
        /// reference to the actual thread
        /// </summary>
        private readonly Thread thread;

        /// <summary>
        /// timer of the total thread execution time
        /// </summary>
        private Stopwatch threadTimeStopWatch;

        /// <summary>
        /// timer of the total amount of time spent in processFileDelegate callback
        /// </summary>
        private Stopwatch processingTimeStopWatch;

        /// <summary>
        /// exception that terminated the thread (or null)
        /// </summary>
        private Exception threadTerminatingException;

        /// <summary>
        /// exception that terminated the thread (or null)
        /// </summary>
        public Exception ThreadTerminatingException
        {
            get
            {
                return threadTerminatingException;
            }
        }

        /// <summary>
        /// debug - execution time of the thread
        /// </summary>
        public long TotalExecMillis
        {
            get
            {
                return threadTimeStopWatch.ElapsedMilliseconds;
            }
        }

        /// <summary>
        /// debug - time spent in the processFileDelegate callback
        /// </summary>
        public long ProcessingMillis
        {
            get
            {
                return processingTimeStopWatch.ElapsedMilliseconds;
            }
        }

        public WorkerThread(BlockingQueue<FileMetadata> queue, ProcessFileDelegate processFileDelegate, string threadName)
        {
            this.queue = queue;
            this.processFileDelegate = processFileDelegate;
            thread = new Thread(Run);
            thread.Name = threadName;
            threadTimeStopWatch = new Stopwatch();
            processingTimeStopWatch = new Stopwatch();
        }

        public void Start()
        {
            thread.Start();
        }

        public void Join()
        {
            thread.Join();
        }


        /// <summary>
        /// Main method of the thread
        /// </summary>
        private void Run()
        {
            // Counted in the finally block, so a file whose callback threw is still counted.
            int filesProcessed = 0; // only for Logger purposes
            SPSite site = null;
            SPWeb web = null;
            try
            {
                threadTimeStopWatch.Start();
                // Starts empty so the first dequeued entry always opens a site and web.
                string lastWebURL = "";
                FileMetadata fileMetadata;     // SPFile has no parameterless constructor so we return metadata in "fileMetadata" and we create SPFile in our thread
                // Dequeue returning false ends the loop normally with no terminating exception
                // recorded.
                while (queue.Dequeue(out fileMetadata))
                {
                    // Site and web are reopened only when the URL changes, so entries for one web
                    // are cheaper when queued together.
                    if (!fileMetadata.webURL.Equals(lastWebURL))
                    {
                        long t=Stopwatch.GetTimestamp();     // For debug you may want to see compare lastWebURL with fileMetadata.webURL
                        // Disposes the previous web before its site, the same order used in the
                        // final cleanup.
                        if (web != null)    // May happen in common case
                        {
                            web.Dispose();
                            web = null;
                            site.Dispose();
                            site = null;
                        };
                        site = new SPSite(fileMetadata.webURL);
                        web = site.OpenWeb();
                        lastWebURL = fileMetadata.webURL;
                    }
                    // Create a new SPFile for each file to avid cache memory leaks
                    SPFile file = web.GetFile(fileMetadata.fileURL);
                    // This stopwatch is started and stopped around each callback, so it sums
                    // callback time across all files.
                    processingTimeStopWatch.Start();
                    try
                    {
                        try
                        {
                            // Any exception from the callback ends the whole worker, not just this
                            // file.
                            processFileDelegate(file, web);
                        }
                        catch (ScanStopRequestedException)
                        {
                            // A stop request is rethrown without logging the file, since it is not
                            // a file error.
                            throw;
                        }
                        catch (Exception)   // Exception is rethrown 2 procedure frames up
                        {
                            // Unexpected terminal exceptions
                            Logger.LogToFile("Error processing file: "+((SPWeb)web).Url+"/"+file.Url, Logger.Verbosity.info);
                            // The file is logged here because the outer handlers no longer know
                            // which file failed.
                            throw;
                        }
                    }
                    finally
                    {
                        processingTimeStopWatch.Stop();
                        filesProcessed++;
                    }
                }
            }
            catch (ScanStopRequestedException)
            {
                // Ignore - no more work on the queue
            }
            catch (FileScanException fse)
            {
                // A file scan failure is reported with its own code and file name, then kept for
                // the caller to read after Join.
                Logger.LogError(fse.ReportErrorCode, fse.FileName, fse);
                threadTerminatingException = fse;
            }
            catch (Exception e)
            {
                // Any other error is reported as an internal error with no file name.
                Logger.LogError(REPORT_ERROR_CODE.INTERNAL_ERROR, null, e);
                threadTerminatingException = e;
            }
            finally
            {
                // Runs on every exit path, so TotalExecMillis is final once Join returns and the
                // last site and web are always disposed.
                threadTimeStopWatch.Stop();
                if (web != null)
                {
                    web.Dispose();
                }
                if (site != null)
                {
                    site.Dispose();
                }
            }
        }
    }
}
