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
    internal delegate void ProcessFileDelegateSql(FileMetadataSql file);

    /// <summary>
    /// class that manages a worker thread and maintains reference to it 
    /// </summary>
    class WorkerThreadSql
    {
        /// <summary>
        /// queue of siles to work on
        /// </summary>
        private readonly BlockingQueue<FileMetadataSql> queue;

        /// <summary>
        /// callback for processing file
        /// </summary>
        private readonly ProcessFileDelegateSql processFileDelegate;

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

        /// <summary>
        /// Same worker as the SPFile version, but the callback receives the queued record itself,
        /// so no site or web is opened.
        /// </summary>
        public WorkerThreadSql(BlockingQueue<FileMetadataSql> queue, ProcessFileDelegateSql processFileDelegate, string threadName)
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
            // Incremented even when the callback throws, since it sits in the finally block.
            int filesProcessed = 0; // only for Logger purposes
            try
            {
                threadTimeStopWatch.Start();
                FileMetadataSql fileMetadata;
                // The worker finishes cleanly once Dequeue returns false.
                while (queue.Dequeue(out fileMetadata))
                {
                    // Accumulates only callback time, stopping after each entry even on failure.
                    processingTimeStopWatch.Start();
                    try
                    {
                        try
                        {
                            processFileDelegate(fileMetadata);
                        }
                        catch (ScanStopRequestedException)
                        {
                            // A stop request skips the per-file log and ends the worker without
                            // recording an error.
                            throw;
                        }
                        catch (Exception)   // Exception is rethrown 2 procedure frames up
                        {
                            // Unexpected terminal exceptions
                            Logger.LogToFile("Error processing file: "+ fileMetadata.path+"/"+ fileMetadata.name, Logger.Verbosity.info);
                            // The record's path and name are logged here, as the outer handlers
                            // cannot identify the failed entry.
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
                // Kept so the owner can inspect why the worker stopped after Join.
                Logger.LogError(fse.ReportErrorCode, fse.FileName, fse);
                threadTerminatingException = fse;
            }
            catch (Exception e)
            {
                Logger.LogError(REPORT_ERROR_CODE.INTERNAL_ERROR, null, e);
                threadTerminatingException = e;
            }
            finally
            {
                // Stopped on every exit path so TotalExecMillis is final after Join.
                threadTimeStopWatch.Stop();
            }

        }
    }
}
