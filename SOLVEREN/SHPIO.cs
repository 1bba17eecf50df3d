/*
 * Runs one command against the local SharePoint farm, taken either from the process arguments or,
 * in askforcommand mode, from a stream of requests made to a kernel plugin through
 * Interop.Request. Antivirus settings of the content web service can be exported as a packed
 * structure, applied from a received structure or from registry values, or have their vendor id
 * and update count changed; every settings write goes through a retry wrapper for
 * concurrent-update conflicts. Structure reporting walks web services, web applications, site
 * collections and webs, and either prints them or encodes them as binary entries sent in a
 * RawPacket; site collections are walked serially or by pooled workers that feed one consumer
 * thread. Scan and crawl turn a target string into a URL list and hand it to crawler classes, and
 * usercount tallies AD and other accounts. Main logs the start and the finish, waits while a debug
 * marker file exists, and returns the EXIT_CODE from _Main as the process exit code.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Reflection;
using System.Collections;
using System.Runtime.InteropServices;
using System.DirectoryServices.AccountManagement;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data.SqlClient;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace SOLVEREN {

    /// <summary>
    /// Only static members are used, so switches parsed from the arguments (useSQL, Diagnostic, SQL
    /// timeout) stay in force for everything done later in the same process, including every
    /// command handled by DoCommandLoop.
    /// </summary>
    class SHPIO
    {
        /// <summary>
        /// Only ExecuteMethodWithConcurencyCheck uses this generator, to pick retry delays. Seeding
        /// it with the process id gives two processes started at the same moment different delay
        /// sequences, where a clock-based seed could give both the same one.
        /// </summary>
        private static Random rand = new Random(Process.GetCurrentProcess().Id);

        // Options
        private const string OPTION_EXPORT = "exportavsettings";
        /// <summary>
        /// _Main lowercases args[0] before it compares it with these values, so each command is
        /// accepted in any letter case. Each switch that follows a command is lowercased in the
        /// same way before it is compared with its literal.
        /// </summary>
        private const string OPTION_APPLY = "applyavsettings";
        private const string OPTION_INCREMENT_UPDATE_COUNT = "incrementvendorupdate";
        private const string OPTION_INCREMENT_VENDOR_ID = "incrementvendorid";
        private const string OPTION_SET_VENDOR_ID = "setvendorid";
        private const string OPTION_REPORT_STRUCTURE = "reportstructure";
        private const string OPTION_DISPLAY_STRUCTURE = "displaystructure";
        private const string OPTION_DISPLAY_STRUCTURE_STATS = "displaystructurestats";
        private const string OPTION_SCAN = "scan";
        private const string OPTION_CRAWL = "crawl";
        private const string OPTION_WAIT_FOR_SP = "waitforsp";
        private const string OPTION_ASK_FOR_COMMAND = "askforcommand";
        private const string OPTION_GET_USERS = "usercount";
        private const string OPTION_SWITCH_DIAGNOSTIC = "diag";

        
        /// AV settings item identifiers
        const string SETTING_ALLOWDOWNLOAD = "SHP_AVAllowDownload";
        /// <summary>
        /// These names are read as values under the SHP.PLUGIN_ESHAREPOINT_REG_KEY key in HKLM by
        /// ApplySettingFromRegistry. A value that is missing, or that cannot be converted to the
        /// expected type, is replaced by the matching DEFAULT_VAL_ constant below.
        /// </summary>
        const string SETTING_CLEANINGENABLED = "SHP_AVCleaningEnabled";
        const string SETTING_DOWNLOADSCANENABLED = "SHP_AVDownloadScanEnabled";
        const string SETTING_NUMBEROFTHREADS = "SHP_AVNumberOfThreads";
        const string SETTING_TIMEOUT = "SHP_AVTimeout";
        const string SETTING_UPLOADSCANENABLED = "SHP_AVUploadScanEnabled";
        const string SETTING_SEARCHCRAWLSCANENABLED = "SHP_AVSearchCrawlScanEnabled";

        /// Default settings values
        const bool DEFAULT_VAL_ALLOWDOWNLOAD = false;
        /// <summary>
        /// Defaults for ApplySettingFromRegistry. Timeout is in seconds, so 300 becomes a
        /// five-minute TimeSpan. Search-crawl scanning defaults to off, which the code stores as
        /// SkipSearchCrawl = true.
        /// </summary>
        const bool DEFAULT_VAL_CLEANINGENABLED = true;
        const bool DEFAULT_VAL_DOWNLOADSCANENABLED = true;
        const int DEFAULT_VAL_NUMBEROFTHREADS = 5;
        const int DEFAULT_VAL_TIMEOUT = 300;
        const bool DEFAULT_VAL_UPLOADSCANENABLED = true;
        const bool DEFAULT_VAL_SEARCHCRAWLSCANENABLED = false;

        private const string PARAMETER_NAME_AV_VENDOR_ID = "avvendorid";
        private const string PARAMETER_NAME_AV_VENDOR_UPDATE_COUNT = "avvendorupdatecount";

        /// <summary>
        /// Set by a /sql switch in any command's argument loop and never reset. Scan,
        /// DetectUserCount (through SPUserCounter) and the REPORT_STRUCTURE case of DoCommandLoop
        /// read it, so in askforcommand mode a /sql given at startup holds for every later command.
        /// </summary>
        private static bool useSQL = false;
        private static bool diagnostic = false;

        /// <summary>
        /// Gates WriteDiag console output. Set by /diag in the reportstructure, displaystructure,
        /// displaystructurestats, scan and askforcommand argument loops; in usercount /diag is
        /// passed to SPUserCounter instead and leaves this flag alone.
        /// </summary>
        public static bool Diagnostic { get => diagnostic; set => diagnostic = value; }

        private static void WriteStructureEntry(BinaryWriter bw, uint level, Guid id, string name, string url, uint siteFlags = 0)
        {
            bw.Write(level);
            bw.Write(siteFlags);
            // A null name and an empty name both produce only the terminator, so a reader of the
            // record cannot tell them apart.
            if (name != null && name.Length > 0)
            {
                bw.Write(name.ToCharArray());
            }
            bw.Write('\0');
            if (url != null && url.Length > 0)
            {
                bw.Write(url.ToCharArray());
            }
            bw.Write('\0');
        }

        /// <summary>
        /// Builds the UNAUTHORIZED_SITES_DATA blob: each URL as UTF-16 characters followed by a
        /// 2-byte '\0', one after another, with no count in front. An empty list yields an empty
        /// array, and ReportStructureBySQL relies on that to send the attribute with no sites in
        /// it.
        /// </summary>
        private static byte[] WriteUnauthorizedSites(List<string> urls)
        {
            using (MemoryStream memStream = new MemoryStream(1024))
            {
                BinaryWriter bw = new BinaryWriter(memStream, Encoding.Unicode);
                foreach (var s in urls)
                {
                    bw.Write(s.ToCharArray());
                    bw.Write('\0');
                }
                // ToArray copies every byte written to the stream, whatever the current position
                // is, so no rewinding is needed before the MemoryStream is disposed by the using
                // block.
                return memStream.ToArray();
            }
        }

        /// <summary>
        /// Collects the URL of every site collection in every web application of every web service
        /// of the local farm, for the "${all}" target of ParseTargets. A site whose Url throws
        /// UnauthorizedAccessException or DirectoryNotFoundException is left out with no log entry;
        /// any other exception ends the whole call.
        /// </summary>
        private static string[] GetAllSites()
        {
            List<string> res = new List<string>();

            // _Main maps this exception type to EXIT_CODE.ADMIN_OBJECTS_INACCESSIBLE, and
            // DoCommandLoop maps it to REPORT_ERROR_CODE.ADMIN_OBJECTS_INACCESSIBLE.
            if (null == SPFarm.Local)
            {
                throw new SHPAdminObjectsInaccessibleException("SharePoint object is null");
            }

            SPWebServiceCollection webServices = new SPWebServiceCollection(SPFarm.Local);
            foreach (SPWebService ws in webServices)
            {
                foreach (SPWebApplication wa in ws.WebApplications)
                {
                    foreach (SPSite s in wa.Sites)
                    {
                        try
                        {
                            res.Add(s.Url);
                        }
                        catch (UnauthorizedAccessException)
                        {
                        }
                        catch (DirectoryNotFoundException)
                        {
                        }
                        finally
                        {
                            // Each SPSite handed out by the enumeration is disposed in finally, so
                            // site collections that were skipped because of an exception are
                            // released as well.
                            s?.Dispose();
                        }
                    }
                }
            }
            return res.ToArray();
        }

        public static void WriteDiag(string diagLog)
        {
            if (Diagnostic)
            {
                Console.Out.WriteLine(diagLog);
            }
        }

        /// <summary>
        /// Single consumer loop shared by both modes of ProcessSitesParallel. It takes one item at
        /// a time under queueLock and runs processItem outside the lock, so workers can keep
        /// enqueuing while an item is printed or copied. Items are handled in queue order on this
        /// one thread, which makes it the only writer to the target of processItem. The queue, lock
        /// and event are passed by ref because the caller hands over its own captured locals.
        /// </summary>
        private static void DataConsumerThreadWork<T>(
            ref Queue<T> queue, 
            ref object queueLock,
            ref ManualResetEvent doneEvent,
            int waitTimeout,
            Action<T> processItem) where T : class
        {
            WriteDiag("dataConsumer starting");
            while (true)
            {
                // T is constrained to class, so null here means the queue was empty on this pass;
                // it never means a real item.
                T item = null;
                lock (queueLock)
                {
                    if (queue.Count > 0)
                    {
                        item = queue.Dequeue();
                    }
                }
                if (item != null)
                {
                    // A failure inside processItem is not caught here; it ends this thread. For
                    // the structure copier the item stream is still disposed by its own finally.
                    processItem(item);
                }
                else
                {
                    // nothing to print/add to memstream, wait a little to see if there's something to add, otherwise exit
                    WriteDiag("dataConsumer WaitOne ahead");
                    // An empty queue alone does not end the loop. Producers may still be working,
                    // so it exits only once the owner signals that no more items will come and
                    // what came before the signal has been taken.
                    if (doneEvent.WaitOne(waitTimeout) && queue.Count == 0)
                    {
                        // Once the event has been set, WaitOne returns at once, so any items still
                        // queued are drained one per pass with no further 100 ms pauses before the
                        // break.
                        break;
                    }
                }
            }
            WriteDiag("dataConsumer ending");
        }

        /// <summary>
        /// Serial walk of one web application's site collections. For each site it writes (or
        /// prints) a level-1 entry, adds a locked entry when the site is locked, then writes a
        /// level-2 entry per web in AllWebs carrying the site's flags. Entries written before a
        /// failure stay in the stream. Access and missing-directory failures record the URL, if it
        /// was read, and count the site as unauthorized; an SPException is only printed in display
        /// mode and changes no counter.
        /// </summary>
        private static void ProcessSites(bool displayOnly, SPSiteCollection sites, BinaryWriter structureDataWriter,
                                         ref int processedSites, ref int processedWebs, List<string> unauthorizedSitesList,
                                         ref int unauthorizedSites, ref int unauthorizedWebs)
        {
            foreach (SPSite site in sites)
            {
                // thisUrl stays empty until the first entry has been written, so a site whose Url
                // throws is counted as unauthorized but not added to the list.
                string thisUrl = "";
                try
                {
                    if (displayOnly)
                    {
                        Console.Out.WriteLine("  Site: [{0}]", site.Url);
                    }
                    else
                    {
                        WriteStructureEntry(structureDataWriter, 1, site.ID, null, site.Url);
                    }

                    thisUrl = site.Url;
                    uint flags = 0;
                    try
                    {
                        // The catch below is the only way a site is marked locked; a site that
                        // passes this check keeps flags 0 for itself and for all its webs.
                        SPSiteLockedException.CheckSiteLockedAndThrow(site);
                    }
                    catch (SPSiteLockedException)
                    {
                        // A locked site gets an extra level-2 entry with an empty name and the
                        // site url, carrying LOCKED. All of its webs below then carry the same
                        // flag.
                        flags = (uint)SITE_FLAGS.LOCKED;
                        // In display mode this locked entry still goes into structureDataWriter;
                        // ReportStructure then discards that stream, because it sends a report
                        // only when displayOnly is false.
                        WriteStructureEntry(structureDataWriter, 2, site.ID, "", site.Url, flags);
                    }

                    // AllWebs is read after the lock check, so a site that fails here has its
                    // level-1 entry, and any locked entry, already written but is not counted as
                    // processed.
                    SPWebCollection webs = site.AllWebs;
                    if (displayOnly)
                    {
                        Console.Out.WriteLine("    Webs count: {0}", webs.Count);
                    }
                    // A site is counted as processed once its web collection was obtained, even if
                    // enumerating its webs fails later.
                    ++processedSites;
                    foreach (SPWeb web in webs)
                    {
                        try
                        {
                            if (displayOnly)
                            {
                                Console.Out.WriteLine("    Web: {0}, [{1}]", web.Title, web.Url);
                            }
                            else
                            {
                                WriteStructureEntry(structureDataWriter, 2, web.ID, web.Title, web.Url, flags);
                            }
                            ++processedWebs;

                        }
                        finally
                        {
                            // Each SPWeb from AllWebs is disposed as soon as its entry is written,
                            // so only one web per site is held open at a time.
                            web?.Dispose();
                        }
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    if (displayOnly)
                    {
                        Console.Out.WriteLine("    UNAUTHORIZED");
                    }
                    if (!String.IsNullOrEmpty(thisUrl))
                    {
                        unauthorizedSitesList.Add(thisUrl);
                    }
                    ++unauthorizedSites;
                }
                catch (DirectoryNotFoundException)
                {
                    if (displayOnly)
                    {
                        Console.Out.WriteLine("    ERROR (DirectoryNotFoundException)");
                    }
                    if (!String.IsNullOrEmpty(thisUrl))
                    {
                        unauthorizedSitesList.Add(thisUrl);
                    }
                    ++unauthorizedSites;
                }
                catch (SPException e)
                {
                    if (displayOnly)
                    {
                        Console.Out.WriteLine("    ERROR (SPException: " + e.Message + ")");
                    }
                }
                finally
                {
                    // Disposing in finally releases the site whether it was processed fully,
                    // failed in a known way or failed in an unexpected way.
                    site?.Dispose();
                }
            }
        }

        /// <summary>
        /// Parallel version of ProcessSites. Each site becomes a thread-pool work item, and a
        /// semaphore keeps at most maxThreadCount of them running. Each worker writes its entries
        /// into its own MemoryStream and hands the whole stream to a queue, and one consumer thread
        /// appends the queued streams to structureDataStream. A site's records therefore stay
        /// contiguous, but sites appear in the order they finish, not the order they are
        /// enumerated. In display mode each worker builds one text block, which the consumer prints
        /// whole.
        /// </summary>
        private static void ProcessSitesParallel(bool displayOnly, SPSiteCollection sites, BinaryWriter structureDataWriter, MemoryStream structureDataStream,
                                                 ref int processedSites, ref int processedWebs, List<string> unauthorizedSitesList,
                                                 ref int unauthorizedSites, ref int unauthorizedWebs, uint maxThreadCount)
        {
            // consumerQueueLock guards both queues below; unauthorizedSitesLock guards the shared
            // unauthorizedSitesList, which a plain List cannot take from several threads at once.
            object consumerQueueLock = new object();
            object unauthorizedSitesLock = new object();

            /// QueueLock mus be taken before using these two queues:
            Queue<string> logQueue = new Queue<string>();
            Queue<MemoryStream> structureQueue = new Queue<MemoryStream>();
            // Set only after every worker has finished; it tells the consumer that an empty queue
            // is now final.
            ManualResetEvent dataConsumerThreadDoneEvt = new ManualResetEvent(false);

            Thread consumer = null;
            // data consumer "thread" - for log printing and structureMemStream populating
            if (displayOnly)
            {
                // Display mode: the consumer writes each worker's finished text block, so lines
                // from different sites never interleave on the console.
                consumer = new Thread(() =>
                {
                    DataConsumerThreadWork(ref logQueue, ref consumerQueueLock, ref dataConsumerThreadDoneEvt, 100, (item) =>
                    {
                        Console.Out.Write(item);
                    });
                });
            }
            else
            {
                // Structure mode: the consumer copies each worker stream into structureDataStream
                // in 4 KB chunks and then disposes it.
                consumer = new Thread(() =>
                {
                    DataConsumerThreadWork(ref structureQueue, ref consumerQueueLock, ref dataConsumerThreadDoneEvt, 100, (stream) =>
                    {
                        try
                        {
                            // The worker's writer leaves the position at the end of its stream;
                            // without rewinding, Read would return 0 and nothing from that site
                            // would be copied.
                            stream.Position = 0;
                            byte[] buffer = new byte[4096];
                            int readBytes;
                            while ((readBytes = stream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                structureDataStream.Write(buffer, 0, readBytes);
                            }
                        }
                        finally
                        {
                            stream.Dispose();
                        }
                    });
                });
            }
            // A background thread does not keep the process alive; in the normal path it is still
            // joined below before the method returns.
            consumer.IsBackground = true;
            consumer.Start();

            // C# forbids capturing ref parameters in lambdas, so the counters are copied into
            // locals, updated by the workers with Interlocked and copied back once all work is
            // done.
            int processedSitesLocal = processedSites;
            int processedWebsLocal = processedWebs;
            int unauthorizedSitesLocal = unauthorizedSites;
            int unauthorizedWebsLocal = unauthorizedWebs;

            // The initial count equals the maximum, so maxThreadCount workers can start before the
            // loop blocks. ReportStructure only gets here with maxThreadCount of 2 or more.
            using (Semaphore threadSlots = new Semaphore((int)maxThreadCount, (int)maxThreadCount))
            {
                foreach (SPSite site in sites)
                {
                    // Blocks the enumerating thread while all slots are taken; each worker gives
                    // its slot back in the finally below.
                    threadSlots.WaitOne();
                    // Since C# 5 each foreach iteration has its own loop variable, so each queued
                    // lambda captures its own site rather than the last one enumerated.
                    ThreadPool.QueueUserWorkItem((state) =>
                    {
                        string logStringOutput = String.Empty;
                        string thisUrl = String.Empty;

                        try
                        {
                            /// this works while (displayOnly || structureDataWriter != null) = true
                            /// but, mem and writer needs to be separated, because on structure export
                            /// the memory needs to be flushed at evaluation completing, while
                            /// structureDataWriter needs to be retained for next loops
                            MemoryStream structureMem = null;
                            // structureMem stays null in display mode; the null forkedWriter is
                            // what later decides whether a stream is enqueued.
                            BinaryWriter forkedWriter = null;

                            if (!displayOnly)
                            {
                                structureMem = new MemoryStream();
                                forkedWriter = new BinaryWriter(structureMem, Encoding.Unicode);
                            }

                            try
                            {
                                // The url is read here, so that a site whose url throws is counted
                                // as unauthorized and disposed like any other failing site.
                                WriteDiag("ThreadPool.QueueUserWorkItem for " + site.Url + " starting");
                                thisUrl = site.Url;
                                if (displayOnly)
                                {
                                    // Text is gathered in a local string and enqueued once, in the
                                    // finally below, so each site's lines reach the console
                                    // together.
                                    logStringOutput += String.Format("  Site: [{0}]", site.Url) + Environment.NewLine;
                                }
                                else
                                {
                                    WriteStructureEntry(forkedWriter, 1, site.ID, null, site.Url);
                                }

                                uint flags = 0;
                                try
                                {
                                    SPSiteLockedException.CheckSiteLockedAndThrow(site);
                                }
                                catch (SPSiteLockedException)
                                {
                                    flags = (uint)SITE_FLAGS.LOCKED;
                                    // Unlike ProcessSites, the locked entry is written only in
                                    // structure mode, since there is no forked writer in display
                                    // mode.
                                    if (!displayOnly)
                                    {
                                        WriteStructureEntry(forkedWriter, 2, site.ID, "", site.Url, flags);
                                    }
                                }

                                SPWebCollection webs = site.AllWebs;
                                if (displayOnly)
                                {
                                    logStringOutput += String.Format("    Webs count: {0}", webs.Count) + Environment.NewLine;
                                }
                                // Interlocked is needed because several workers update the same
                                // captured counter at the same time.
                                Interlocked.Increment(ref processedSitesLocal);

                                foreach (SPWeb web in webs)
                                {
                                    try
                                    {
                                        if (displayOnly)
                                        {
                                            logStringOutput += String.Format("    Web: {0}, [{1}]", web.Title, web.Url) + Environment.NewLine;
                                        }
                                        else
                                        {
                                            WriteStructureEntry(forkedWriter, 2, web.ID, web.Title, web.Url, flags);
                                        }
                                        Interlocked.Increment(ref processedWebsLocal);
                                    }
                                    finally
                                    {
                                        web?.Dispose();
                                    }
                                }
                            }
                            catch (UnauthorizedAccessException)
                            {
                                if (displayOnly)
                                {
                                    logStringOutput += "    UNAUTHORIZED" + Environment.NewLine;
                                }
                                if (!String.IsNullOrEmpty(thisUrl))
                                {
                                    // Every write to the shared list is made under the same lock
                                    // from each catch branch; the list is read only after all
                                    // workers are done.
                                    lock (unauthorizedSitesLock)
                                    {
                                        unauthorizedSitesList.Add(thisUrl);
                                    }
                                }
                                Interlocked.Increment(ref unauthorizedSitesLocal);
                            }
                            catch (DirectoryNotFoundException)
                            {
                                if (displayOnly)
                                {
                                    logStringOutput += "    ERROR (DirectoryNotFoundException)" + Environment.NewLine;
                                }
                                if (!String.IsNullOrEmpty(thisUrl))
                                {
                                    lock (unauthorizedSitesLock)
                                    {
                                        unauthorizedSitesList.Add(thisUrl);
                                    }
                                }
                                Interlocked.Increment(ref unauthorizedSitesLocal);
                            }
                            catch (SPException e)
                            {
                                if (displayOnly)
                                {
                                    logStringOutput += String.Format("    ERROR (SPException: " + e.Message + ")") + Environment.NewLine;
                                }
                            }
                            finally
                            {
                                // The site is disposed before its data is handed on, so the
                                // SharePoint object is released whatever happens to the queue.
                                site?.Dispose();

                                if (forkedWriter != null)
                                {
                                    // Only Flush is called: disposing a BinaryWriter also closes
                                    // its stream, and structureMem still has to be read and then
                                    // disposed by the consumer. The stream is queued even for a
                                    // failed site, so its partial entries reach the output.
                                    forkedWriter.Flush();
                                    lock (consumerQueueLock)
                                    {
                                        structureQueue.Enqueue(structureMem);
                                    }
                                    forkedWriter = null;
                                }

                                // A site that produced no text (possible only if the first Url
                                // read failed before a line was added) adds nothing to the log
                                // queue.
                                if (displayOnly && !String.IsNullOrEmpty(logStringOutput))
                                {
                                    lock (consumerQueueLock)
                                    {
                                        logQueue.Enqueue(logStringOutput);
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Exceptions are logged and not rethrown, because an unhandled
                            // exception in a thread-pool work item would end the whole process.
                            Logger.LogError(REPORT_ERROR_CODE.INTERNAL_ERROR, null, e);
                        }
                        finally
                        {
                            // The slot is returned even after an unexpected exception; without
                            // that the loop that waits for all slots below would block forever.
                            threadSlots.Release();
                        }
                        WriteDiag("ThreadPool.QueueUserWorkItem for " + thisUrl + " end");
                    });
                }

                // Holding all maxThreadCount slots is possible only when no worker still owns one,
                // so this loop finishes only after every worker has released. For example, with 4
                // slots and two workers still running, the first two WaitOne calls return at once
                // and the next two wait for those workers.
                for (int i = 0; i < maxThreadCount; ++i)
                {
                    threadSlots.WaitOne();
                }
                WriteDiag("all threads completed according to semaphore metric");

                Thread.Sleep(100); // flush log
                // The consumer cannot exit before this point, however long its queue stays empty,
                // and it drains whatever is left once the event is set.
                dataConsumerThreadDoneEvt.Set(); // and set termination event for consumer thread
                WriteDiag("consumer thread termination evt");
                if (consumer != null)
                {
                    // Join makes sure structureDataStream holds every site's records before the
                    // caller reads or serializes it.
                    consumer.Join();
                    WriteDiag("consumer thread done");
                }
            } // end of using threadSlots

            // Written back after the consumer has finished, so the caller sees totals that include
            // every worker.
            processedSites = processedSitesLocal;
            processedWebs = processedWebsLocal;
            unauthorizedSites = unauthorizedSitesLocal;
            unauthorizedWebs = unauthorizedWebsLocal;
        }

        /// <summary>
        /// Walks the farm, writing a level-0 entry per web application and then that application's
        /// site collections, serially when maxThreadCount is 0 or 1 and in parallel otherwise. In
        /// report mode the counters, the unauthorized URL list and the structure bytes go into one
        /// RawPacket sent as SHAREPOINT_STRUCTURE_REPORT; in display mode only console text is
        /// produced and the stream is discarded.
        /// </summary>
        public static void ReportStructure(bool displayOnly, uint maxThreadCount = 1)
        {
            using (MemoryStream structureMemStream = new MemoryStream(4096))
            {
                int unauthorizedSites = 0;
                int unauthorizedWebs = 0;

                int processedSites = 0;
                int processedWebs = 0;

                List<string> unauthorizedSitesList = new List<string>();

                // The serial path writes through this writer, while the parallel path appends
                // worker streams straight to structureMemStream; both end up in the same stream
                // after the level-0 entry.
                BinaryWriter structureDataWriter = new BinaryWriter(structureMemStream, Encoding.Unicode);

                if (null == SPFarm.Local)
                {
                    throw new SHPAdminObjectsInaccessibleException("SharePoint object is null");
                }

                SPWebServiceCollection webServices = new SPWebServiceCollection(SPFarm.Local);

                foreach (SPWebService ws in webServices)
                {
                    if (displayOnly)
                    {
                        Console.Out.WriteLine("Web service: {0}, {1}, {2}", ws.TypeName, ws.Name, ws.DisplayName);
                    }

                    SPWebApplicationCollection webApps = ws.WebApplications;
                    if (displayOnly)
                    {
                        Console.Out.WriteLine("Web application count: {0}", webApps.Count);
                    }

                    foreach (SPWebApplication wa in webApps)
                    {
                        if (displayOnly)
                        {
                            Console.Out.WriteLine("Web App: {0}, {1}, {2}, {3}", wa.Name, wa.Status.ToString(),
                                wa.OfficialFileName, wa.OfficialFileUrl);
                        }

                        SPSiteCollection sites = wa.Sites;
                        if (displayOnly)
                        {
                            Console.Out.WriteLine("  Sites count: {0}", sites.Count);
                        }
                        else
                        {
                            // The level-0 entry has the application's display name and no URL; the
                            // records that follow, up to the next level-0 entry, belong to this
                            // application.
                            WriteStructureEntry(structureDataWriter, 0, wa.Id, wa.DisplayName, null);
                        }

                        // DoCommandLoop passes the thread count from the request packet, so a
                        // value of 0 from there also selects the serial path.
                        if (maxThreadCount <= 1)
                        {
                            ProcessSites(displayOnly, sites, structureDataWriter,
                                ref processedSites, ref processedWebs, unauthorizedSitesList,
                                ref unauthorizedSites, ref unauthorizedWebs);
                        }
                        else
                        {
                            ProcessSitesParallel(displayOnly, sites, structureDataWriter, structureMemStream,
                                ref processedSites, ref processedWebs, unauthorizedSitesList,
                                ref unauthorizedSites, ref unauthorizedWebs, maxThreadCount);
                        }
                    }
                }

                if (!displayOnly)
                {
                    RawPacket reply = new RawPacket();

                    // The attributes are added in this order: unauthorized URL blob, four
                    // counters, then the structure blob.
                    reply.AddAttributeBinary(SBC.UNAUTHORIZED_SITES_DATA, WriteUnauthorizedSites(unauthorizedSitesList));
                    reply.AddAttributeDword(SBC.PROCESSED_SITES, (uint)processedSites);
                    reply.AddAttributeDword(SBC.PROCESSED_WEBS, (uint)processedWebs);
                    reply.AddAttributeDword(SBC.UNATHORIZED_SITES, (uint)unauthorizedSites);
                    reply.AddAttributeDword(SBC.UNATHORIZED_WEBS, (uint)unauthorizedWebs);
                    reply.AddAttributeBinary(SBC.STRUCTURE_DATA, structureMemStream.ToArray());

                    byte[] result = reply.Serialize();
                    uint attSize = 0;
                    // No response buffer is passed (null, 0); only the returned code is checked,
                    // and CommUtil.HandleNODPROTResult turns it into the outcome of the call.
                    var code = Interop.Request(PLUGIN_ID.ESHAREPOINT, CCI.SHAREPOINT_STRUCTURE_REPORT,
                        result, (uint)result.Length, null, 0, out attSize);
                    CommUtil.HandleNODPROTResult(code);
                }
                else
                {
                    Console.Out.WriteLine("Processed sites: {0}, webs: {1}", processedSites, processedWebs);
                    Console.Out.WriteLine("Unauthorized sites: {0}, webs: {1}", unauthorizedSites, unauthorizedWebs);
                }
            }
        }

        /// <summary>
        /// SQL variant of ReportStructure: SqlUtil.GetWebStructure returns the structure stream and
        /// the site and web counts. The packet has the same layout as in ReportStructure, but the
        /// unauthorized counters are always 0 and the unauthorized blob is empty.
        /// </summary>
        public static void ReportStructureBySQL(bool displayOnly)
        {
            uint nSites, nWebs;
            using (MemoryStream structureMemStream = SqlUtil.GetWebStructure(displayOnly, out nSites, out nWebs))
            {
                if (!displayOnly)
                {
                    RawPacket reply = new RawPacket();

                    reply.AddAttributeBinary(SBC.UNAUTHORIZED_SITES_DATA, WriteUnauthorizedSites(new List<string>()));
                    reply.AddAttributeDword(SBC.PROCESSED_SITES, nSites);
                    reply.AddAttributeDword(SBC.PROCESSED_WEBS, nWebs);
                    reply.AddAttributeDword(SBC.UNATHORIZED_SITES, 0);
                    reply.AddAttributeDword(SBC.UNATHORIZED_WEBS, 0);
                    reply.AddAttributeBinary(SBC.STRUCTURE_DATA, structureMemStream.ToArray());

                    byte[] result = reply.Serialize();
                    uint attSize = 0;
                    var code = Interop.Request(PLUGIN_ID.ESHAREPOINT, CCI.SHAREPOINT_STRUCTURE_REPORT,
                        result, (uint)result.Length, null, 0, out attSize);
                    CommUtil.HandleNODPROTResult(code);
                }
                else
                {
                    Console.Out.WriteLine("Processed sites: {0}, webs: {1}", nSites, nWebs);
                }
            }
        }

        /// <summary>
        /// Counts web applications and site collections across all web services without opening any
        /// site, and prints the two totals.
        /// </summary>
        public static void ReportStructureStats()
        {
            if (null == SPFarm.Local)
            {
                throw new SHPAdminObjectsInaccessibleException("SharePoint object is null");
            }
            int webAppsCount = 0;
            int siteCollectionsCount = 0;

            SPWebServiceCollection webServices = new SPWebServiceCollection(SPFarm.Local);
            foreach (SPWebService ws in webServices)
            {
                SPWebApplicationCollection webApps = ws.WebApplications;
                webAppsCount += ws.WebApplications.Count;
                foreach (SPWebApplication wa in webApps)
                {
                    siteCollectionsCount += wa.Sites.Count;
                }
            }
            ReportStructureStatsResultProcessing(webAppsCount, siteCollectionsCount);
        }

        /// <summary>
        /// SQL variant of ReportStructureStats; SqlUtil supplies both counts and the output line is
        /// the same.
        /// </summary>
        public static void ReportStructureStatsBySQL()
        {
            int webAppsCount, siteCollectionsCount;
            SqlUtil.GetWebStructureStats(out webAppsCount, out siteCollectionsCount);
            ReportStructureStatsResultProcessing(webAppsCount, siteCollectionsCount);
        }

        public static void ReportStructureStatsResultProcessing(int webAppsCnt, int siteCollectionsCnt)
        {
            Console.Out.WriteLine("Cnt webapps: {0}, cnt site collections: {1}", webAppsCnt, siteCollectionsCnt);
        }

        private delegate void MethodToExec();

        /// <summary>
        /// Runs methodToExec and, on SPUpdatedConcurrencyException, runs it again from the start
        /// after a random pause. retryAttempts-- &gt; 0 is true for 5, 4, 3, 2 and 1, so there are
        /// at most 6 calls; the sixth conflict is wrapped in ConcurrentUpdateException. Any other
        /// exception leaves at once, with no retry. The delegate is repeated whole, so it must be
        /// safe to run more than once.
        /// </summary>
        private static void ExecuteMethodWithConcurencyCheck(string methodName, MethodToExec methodToExec)
        {
            int retryAttempts = 5;
            bool success = false;

            while (!success)
            {
                try
                {
                    methodToExec();
                    success = true;
                }
                catch (SPUpdatedConcurrencyException e)
                {
                    if (retryAttempts-- > 0)
                    {
                        // The pause is 0 to 19999 ms; the log shows it in seconds with one
                        // decimal, e.g. 12345 ms is logged as 12.3.
                        int sleepTime = rand.Next(20000);
                        Logger.LogToFile(string.Format("Warning: {2}: Concurrent update detected, retrying in {0:f1} seconds. ({1})", (double)sleepTime / 1000, e.Message, methodName),
                            Logger.Verbosity.info);
                        Thread.Sleep(sleepTime);
                    }
                    else
                    {
                        throw new ConcurrentUpdateException("Operation '" + methodName + "' failed due to concurrency conflict.", e);
                    }
                }
            }
        }

        public static void IncrementVendorUpdateCount()
        {
            // Each delegate below reads ContentService and AntivirusSettings inside the retried
            // body, so every attempt works from the objects obtained on that attempt.
            ExecuteMethodWithConcurencyCheck("IncrementVendorUpdateCount", delegate ()
            {
                SPWebService ws = SPWebService.ContentService;
                if (null == ws)
                {
                    throw new SHPAdminObjectsInaccessibleException("ContentService object is null");
                }
                SPAntivirusSettings avSettings = ws.AntivirusSettings;
                if (null == avSettings)
                {
                    throw new SHPAdminObjectsInaccessibleException("AntivirusSettings object is null");
                }
                // Raises the update counter; the assignment on the next line then marks the
                // settings as changed so that ws.Update stores them.
                avSettings.IncrementVendorUpdateCount();
                avSettings.AllowDownload = avSettings.AllowDownload; // cause update
                ws.Update();
            });
        }

        /// <summary>
        /// Sets the vendor id to the given value and also raises the update counter before storing
        /// both with one ws.Update call.
        /// </summary>
        public static void SetVendorId(int id)
        {
            ExecuteMethodWithConcurencyCheck("SetVendorId", delegate ()
            {
                SPWebService ws = SPWebService.ContentService;
                if (null == ws)
                {
                    throw new SHPAdminObjectsInaccessibleException("ContentService object is null");
                }
                SPAntivirusSettings avSettings = ws.AntivirusSettings;
                if (null == avSettings)
                {
                    throw new SHPAdminObjectsInaccessibleException("AntivirusSettings object is null");
                }
                avSettings.IncrementVendorUpdateCount();
                avSettings.VendorId = id;
                ws.Update();
            });
        }

        public static void IncrementVendorId()
        {
            ExecuteMethodWithConcurencyCheck("IncrementVendorId", delegate ()
            {
                SPWebService ws = SPWebService.ContentService;
                if (null == ws)
                {
                    throw new SHPAdminObjectsInaccessibleException("ContentService object is null");
                }
                SPAntivirusSettings avSettings = ws.AntivirusSettings;
                if (null == avSettings)
                {
                    throw new SHPAdminObjectsInaccessibleException("AntivirusSettings object is null");
                }
                avSettings.IncrementVendorUpdateCount();
                // Read-modify-write on the current id: with VendorId 7 the stored value becomes 8,
                // along with one more on the update counter.
                avSettings.VendorId = avSettings.VendorId + 1;
                ws.Update();
            });
        }

        /// <summary>
        /// Reads the content service's antivirus settings into a SHAREPOINT_AVE_CONFIG, booleans as
        /// 1 or 0, and sends it to the plugin as SHAREPOINT_AVE_SETTINGS_CALLBACK. Unlike the write
        /// paths, this is not wrapped in the retry helper.
        /// </summary>
        public static void ExportSettings()
        {
            SPWebService ws = SPWebService.ContentService;
            if (null == ws)
            {
                throw new SHPAdminObjectsInaccessibleException("ContentService object is null");
            }
            SPAntivirusSettings avSettings = ws.AntivirusSettings;
            if (null == avSettings)
            {
                throw new SHPAdminObjectsInaccessibleException("AntivirusSettings object is null");
            }

            SHAREPOINT_AVE_CONFIG AVEConfig = new SHAREPOINT_AVE_CONFIG();
            {
                AVEConfig.m_dwAVAllowDownload = avSettings.AllowDownload ? 1u : 0u;
                AVEConfig.m_dwAVCleaningEnabled = avSettings.CleaningEnabled ? 1u : 0u;
                AVEConfig.m_dwAVDownloadScanEnabled = avSettings.DownloadScanEnabled ? 1u : 0u;
                AVEConfig.m_dwAVNumberOfThreads = (uint)avSettings.NumberOfThreads;
                // The uint cast drops the fraction, so a timeout of 90.7 seconds is exported as
                // 90.
                AVEConfig.m_dwAVTimeout = (uint)avSettings.Timeout.TotalSeconds;
                AVEConfig.m_dwAVUploadScanEnabled = avSettings.UploadScanEnabled ? 1u : 0u;
                // Inverted on purpose: the structure holds "search crawl scan enabled", so
                // SkipSearchCrawl = true is exported as 0. ApplySettings applies the reverse
                // mapping.
                AVEConfig.m_dwSearchCrawlScanEnabled = avSettings.SkipSearchCrawl ? 0u : 1u;
            }
            uint attSize = 0;
            // The length sent is Marshal.SizeOf of the structure, the same measure that
            // ApplySettings' caller relies on when it reads the structure back.
            var code = Interop.Request(PLUGIN_ID.ESHAREPOINT, CCI.SHAREPOINT_AVE_SETTINGS_CALLBACK, AVEConfig.ToBytes(), (uint)Marshal.SizeOf(AVEConfig), null, 0, out attSize);

            CommUtil.HandleNODPROTResult(code);
        }

        //################# COUNTING USERS FUNCTIONS ########################################################################################

        public static void DetectUserCount(bool bPrintResults, bool bPrintNames, bool bDiagnostic = false)
        {
            // DetectUserCount gets active accounts from SPUserCounter (SQL or object model, by
            // useSQL), sorts them by user name and counts AdUser accounts apart from all the
            // others. With bPrintResults the totals, optional name lists and duration go to the
            // console and nothing is sent; otherwise SHAREPOINT_USER_COUNT is sent as
            // SHAREPOINT_USER_COUNT_REPORT. A null account list is logged as USER_COUNTING_ERR and
            // ends the call with no report.
            List<AccountProps> accounts = null;

            SHAREPOINT_USER_COUNT UserCount = new SHAREPOINT_USER_COUNT();


            if (null == SPFarm.Local)
            {
                throw new SHPAdminObjectsInaccessibleException("SharePoint object is null");
            }

            // The farm id is stored in the report structure, so a report can be tied to the farm
            // it was counted on.
            UserCount.m_sSPFarmId = SPFarm.Local.Id;

            //######## count users here ########

            Stopwatch userCountStopwatch = Stopwatch.StartNew();

            SPUserCounter userCounter = new SPUserCounter(useSQL, bDiagnostic);
            accounts = userCounter.GetAllActiveSpUsers();
            if (null == accounts)
            {
                Logger.LogError(REPORT_ERROR_CODE.USER_COUNTING_ERR, "Unable to obtain users list");
                return;
            }

            // Sorting only affects the order of the printed name lists; the totals do not depend
            // on it.
            accounts.Sort((AccountProps x, AccountProps y) =>
            {
                return x.UserName.CompareTo(y.UserName);
            });

            // The measured time covers collecting and sorting the accounts, not the counting or
            // printing below.
            userCountStopwatch.Stop();

            foreach (AccountProps a in accounts)
            {
                // Every account whose type is not AdUser adds to the other-users tally.
                if (a.AccType == AccountType.AdUser)
                {
                    UserCount.m_dwADUsers++;
                }
                else
                {
                    UserCount.m_dwOtherUsers++;
                }
            }

            if (bPrintResults)
            {
                Console.Out.WriteLine("AD users: {0}" +
                                    "\r\nOther users: {1}"
                                    , UserCount.m_dwADUsers,
                                    UserCount.m_dwOtherUsers);

                if (bPrintNames)
                {
                    Console.Out.WriteLine("======== AD users ===========");
                    foreach (AccountProps a in accounts)
                    {
                        if (a.AccType == AccountType.AdUser)
                        {
                            Console.Out.WriteLine("{0}", a.UserName);
                        }
                    }
                    Console.Out.WriteLine("======== Other users ========");
                    foreach (AccountProps a in accounts)
                    {
                        if (a.AccType == AccountType.NotAdUser)
                        {
                            Console.Out.WriteLine("{0}", a.UserName);
                        }
                    }
                    Console.Out.WriteLine("=============================\r\n");
                }

                Console.Out.WriteLine(string.Format("User count duration: {0}", userCountStopwatch.Elapsed));
            }
            else
            {
                uint attSize = 0;

                // The size sent is Marshal.SizeOf of the structure, matching what ToBytes is
                // expected to produce.
                var code = Interop.Request(PLUGIN_ID.ESHAREPOINT, CCI.SHAREPOINT_USER_COUNT_REPORT, UserCount.ToBytes(),
                    (uint)Marshal.SizeOf(UserCount), null, 0, out attSize);
                CommUtil.HandleNODPROTResult(code);
            }

            return;
        }

        /// <summary>
        /// Applies a structure received from the plugin: any nonzero flag becomes true, the timeout
        /// is taken as whole seconds, and search-crawl scanning is stored inverted as
        /// SkipSearchCrawl. All fields are saved with one ws.Update inside the retry wrapper.
        /// </summary>
        public static void ApplySettings(SHAREPOINT_AVE_CONFIG AVEConfig)
        {
            ExecuteMethodWithConcurencyCheck("ApplySettings", delegate ()
            {

                SPWebService ws = SPWebService.ContentService;
                if (null == ws)
                {
                    throw new SHPAdminObjectsInaccessibleException("ContentService object is null");
                }
                SPAntivirusSettings avSettings = ws.AntivirusSettings;
                if (null == avSettings)
                {
                    throw new SHPAdminObjectsInaccessibleException("AntivirusSettings object is null");
                }

                avSettings.AllowDownload = (AVEConfig.m_dwAVAllowDownload != 0);
                avSettings.CleaningEnabled = (AVEConfig.m_dwAVCleaningEnabled != 0);
                avSettings.DownloadScanEnabled = (AVEConfig.m_dwAVDownloadScanEnabled != 0);
                avSettings.NumberOfThreads = (int)AVEConfig.m_dwAVNumberOfThreads;
                avSettings.Timeout = TimeSpan.FromSeconds(Convert.ToDouble(AVEConfig.m_dwAVTimeout));
                avSettings.UploadScanEnabled = (AVEConfig.m_dwAVUploadScanEnabled != 0);
                avSettings.SkipSearchCrawl = (AVEConfig.m_dwSearchCrawlScanEnabled == 0);
                ws.Update();
            });
        }

        /// <summary>
        /// Applies settings from the registry with a default for each value, then saves them all
        /// with one ws.Update inside the retry wrapper. A missing registry key throws a plain
        /// Exception, which is not retried and which _Main reports as INTERNAL_ERROR.
        /// </summary>
        public static void ApplySettingFromRegistry()
        {
            ExecuteMethodWithConcurencyCheck("ApplySettingFromRegistry", delegate ()
            {
                SPWebService ws = SPWebService.ContentService;
                if (null == ws)
                {
                    throw new SHPAdminObjectsInaccessibleException("SharePoint object is null");
                }
                SPAntivirusSettings avSettings = ws.AntivirusSettings;
                if (null == avSettings)
                {
                    throw new SHPAdminObjectsInaccessibleException("AntivirusSettings object is null");
                }

                using (Microsoft.Win32.RegistryKey avExtKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(SHP.PLUGIN_ESHAREPOINT_REG_KEY))
                {
                    if (avExtKey == null)
                    {
                        throw new Exception("Registry key open failed.");
                    }
                    object valueObj = GetRegVal_Bool(avExtKey, SETTING_ALLOWDOWNLOAD);
                    // The pattern is the same for each setting: the getter returns a boxed value
                    // or null, and null selects the default.
                    avSettings.AllowDownload = (null != valueObj) ? (bool)valueObj : DEFAULT_VAL_ALLOWDOWNLOAD;

                    valueObj = GetRegVal_Bool(avExtKey, SETTING_CLEANINGENABLED);
                    avSettings.CleaningEnabled = (null != valueObj) ? (bool)valueObj : DEFAULT_VAL_CLEANINGENABLED;

                    valueObj = GetRegVal_Bool(avExtKey, SETTING_DOWNLOADSCANENABLED);
                    avSettings.DownloadScanEnabled = (null != valueObj) ? (bool)valueObj : DEFAULT_VAL_DOWNLOADSCANENABLED;

                    valueObj = GetRegVal_Int(avExtKey, SETTING_NUMBEROFTHREADS);
                    avSettings.NumberOfThreads = (null != valueObj) ? Convert.ToInt32(valueObj) : DEFAULT_VAL_NUMBEROFTHREADS;

                    valueObj = GetRegVal_Int(avExtKey, SETTING_TIMEOUT);
                    // A DWORD of 120 gives a 120-second timeout; with no value or an unreadable
                    // one it becomes 300 seconds.
                    avSettings.Timeout = TimeSpan.FromSeconds(Convert.ToDouble((null != valueObj) ? Convert.ToInt32(valueObj) : DEFAULT_VAL_TIMEOUT));

                    valueObj = GetRegVal_Bool(avExtKey, SETTING_UPLOADSCANENABLED);
                    avSettings.UploadScanEnabled = (null != valueObj) ? (bool)valueObj : DEFAULT_VAL_UPLOADSCANENABLED;

                    valueObj = GetRegVal_Bool(avExtKey, SETTING_SEARCHCRAWLSCANENABLED);
                    // Stored inverted: a registry true gives SkipSearchCrawl = false, and the
                    // default false gives SkipSearchCrawl = true.
                    avSettings.SkipSearchCrawl = (null != valueObj) ? !(bool)valueObj : !DEFAULT_VAL_SEARCHCRAWLSCANENABLED;
                }

                // Update runs after the registry key has been closed, and only once all seven
                // settings have been assigned.
                ws.Update();
            });
        }

        /// <summary>
        /// Scans the target webs with the SQL crawler when useSQL is set, or with the object-model
        /// crawler otherwise. The parallel download count is clamped to 1..30 for SQL and to 0..30
        /// otherwise, so 50 becomes 30, and -3 becomes 1 or 0. The timings and totals are logged in
        /// finally, so they are written even when the scan ends with an exception such as a stop
        /// request.
        /// </summary>
        public static void Scan(string[] targets, bool alsoOldVersions, bool replaceOnDelete, int parallelDownloads, DateTime? scanModifiedSince = null)
        {
            if (useSQL)
            {
                using (ScanCrawlerSql c = new ScanCrawlerSql())
                {
                    c.ScanOldVersions = alsoOldVersions;
                    c.ReplaceOnDelete = replaceOnDelete;
                    c.ParallelDownloads = Math.Max(1, Math.Min(parallelDownloads, 30));
                    c.ScanModifiedSince = scanModifiedSince;
                    try
                    {
                        c.ScanTargetWebs(targets);
                    }
                    finally
                    {
                        Logger.LogToFile(string.Format("Scanning: {0}", c.scanTime.Elapsed), Logger.Verbosity.info);
                        Logger.LogToFile(string.Format("Total: files {0}, old versions: {1}, file size: {2}", c.ProccessedFileCount, c.ProccessedVersionCount, c.ProcessedBytes), Logger.Verbosity.info);
                    }
                }
            }
            else
            {
                using (ScanCrawler c = new ScanCrawler())
                {
                    c.ScanOldVersions = alsoOldVersions;
                    c.ReplaceOnDelete = replaceOnDelete;
                    c.ParallelDownloads = Math.Max(0, Math.Min(parallelDownloads, 30));
                    c.ScanModifiedSince = scanModifiedSince;
                    try
                    {
                        c.ScanTargetWebs(targets);
                    }
                    finally
                    {
                        Logger.LogToFile(string.Format("Temp creation: {0}, Scanning: {1}", c.tempTime.Elapsed, c.scanTime.Elapsed), Logger.Verbosity.info);
                        Logger.LogToFile(string.Format("Total: files {0}, old versions: {1}, file size: {2}", c.ProccessedFileCount, c.ProccessedVersionCount, c.ProcessedBytes), Logger.Verbosity.info);
                    }
                }
            }
        }

        /// <summary>
        /// Always uses the object-model crawler, with the second argument set to true, and prints
        /// the totals to the console instead of the log file.
        /// </summary>
        public static void Crawl(string[] targets)
        {
            using(ScanCrawler c = new ScanCrawler())
            {

                c.ScanTargetWebs(targets, true);
                Console.Out.WriteLine("Total: files {0}, old versions: {1}, file size: {2}", c.ProccessedFileCount, c.ProccessedVersionCount, c.ProcessedBytes);
            }
        }

        /// <summary>
        /// Turns a target argument into a URL array. Empty input throws ArgumentException; "${all}"
        /// in any case gives every site collection URL; a string with no '|' that names an existing
        /// file is replaced by that file's UTF-8 text. The result is then split on '|', and '~'
        /// shortcuts are expanded if any are present.
        /// </summary>
        private static string[] ParseTargets(string targets)
        {
            if (String.IsNullOrEmpty(targets))
            {
                throw new ArgumentException("Crawl target specification is empty.");
            }

            // Checked before the file case, so "${all}" works only as the argument itself and not
            // inside a target file.
            if (targets.ToLower().Equals("${all}"))
            {
                return GetAllSites();
            }

            if (targets.IndexOf('|') < 0 && File.Exists(targets))
            {
                string tmpFileName = targets;
                targets = File.ReadAllText(tmpFileName, Encoding.UTF8);
                // The file is deleted once it has been read, so a target file can be used for only
                // one run.
                File.Delete(tmpFileName);
            }

            // ~ pattern only? if so - decompress multiple paths pattern
            if (targets.IndexOf('~') < 0)
            {
                // String.Split keeps empty pieces: "a||b" yields "a", "" and "b", and a trailing
                // '|' yields a trailing empty string.
                return targets.Split('|');
            }
            return DecompressPaths(targets);
        }

        private static string[] DecompressPaths(string targets)
        {
            string[] paths = targets.Split('|');

            string lastFullPath = null;
            string lastFullPathBase = null;

            for (int i = 0; i < paths.Length; ++i)
            {
                string segment = paths[i];
                if (segment.Length > 0 && '~' == segment[0])
                {
                    // The base is computed once per full path and reused for every '~' segment
                    // that follows it, until the next full path.
                    if (null == lastFullPathBase)
                    {
                        if (null == lastFullPath)
                        {
                            // A '~' segment with no earlier full path has nothing to expand from,
                            // and InvalidTargetException carries that segment so _Main can log it.
                            throw new InvalidTargetException(segment);
                        }

                        int pos = lastFullPath.LastIndexOf('/');
                        if (pos < 0)
                        {
                            // A full path without '/' (including an empty segment, which counts as
                            // a full path) leaves no base, so a '~' after it also throws.
                            throw new InvalidTargetException(segment);
                        }
                        lastFullPathBase = lastFullPath.Substring(0, pos);
                    }
                    // Expanded segments do not replace lastFullPath, so several '~' segments in a
                    // row all use the base of the last explicit path.
                    paths[i] = lastFullPathBase + segment.Substring(1);
                }
                else
                {
                    lastFullPath = paths[i];
                    lastFullPathBase = null;
                }
            }
            return paths;
        }

        /// <summary>
        /// Blocks while a file named .SHPIODebugWait exists in the directory of the entry assembly,
        /// checking once per second. Main calls it before any command runs, so the pause applies to
        /// every command.
        /// </summary>
        private static void DoDebugWait()
        {
            string path = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), ".SHPIODebugWait");
            while (File.Exists(path) == true)
            {
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Wait for SharePoint initialization. If sharepoint is not initialized in specified timeout, throws exception.
        /// </summary>
        /// <param name="waitSeconds">Timeout in seconds.</param>
        private static void WaitForSharepoint(int waitSeconds)
        {
            // Uses the local clock for the limit. With waitSeconds 25 and no farm the loop sleeps
            // about 10 s, 10 s and then 5 s before the final check; with 0 or less it does not
            // sleep and only checks once.
            DateTime futureLimit = DateTime.Now.AddSeconds(waitSeconds);

            while ((null == SPFarm.Local) && DateTime.Now < futureLimit)
            {
                // Wait for 10 seconds or if no time is left until timeout, wait just for this short time
                // until the check exit condition.
                TimeSpan timeSpan = futureLimit - DateTime.Now;
                var timeLeftMs = (int)timeSpan.TotalMilliseconds;
                // Capping each sleep at 10 seconds lets the loop notice a farm that becomes
                // available early instead of sleeping through the whole timeout.
                Thread.Sleep(timeLeftMs > 10000 ? 10000 : timeLeftMs);
            }
            if (null == SPFarm.Local)
            {
                throw new SHPAdminObjectsInaccessibleException("Wait for SharePoint availability timed out.");
            }
        }

        /// <summary>
        /// Dispatches args[0] and parses the switches of that command. Any bad switch or missing
        /// value returns INVALID_PARAM_SPEC before any work is done. Exceptions from the commands
        /// are mapped to exit codes by the catch chain at the end, where the more specific types
        /// are matched before the final Exception handler.
        /// </summary>
        private static EXIT_CODE _Main(string[] args)
        {
            int i;
            string cmd;

            try
            {
                if (0 == args.Length)
                {
                    // No params, show help
                    Object[] attributes = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);
                    if (attributes.Length > 0)
                    {
                        AssemblyDescriptionAttribute d = attributes[0] as AssemblyDescriptionAttribute;
                        Console.Out.WriteLine(d.Description);
                    }
                    attributes = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
                    string exeName = Assembly.GetEntryAssembly().GetName().Name + ".exe";
                    if (attributes.Length > 0)
                    {
                        AssemblyCopyrightAttribute c = attributes[0] as AssemblyCopyrightAttribute;
                        Console.Out.WriteLine(c.Copyright);
                    }
                    Console.Out.WriteLine(
                    "\nUsage: " + exeName + " command\n" +
                    "Commands:\n" +
                    "  exportavsettings\n" +
                    "  applyavsettings\n" +
                    "  waitforsp <seconds>\n" +
                    "  incrementvendorupdate\n" +
                    "  setvendorid <vendor_id>\n" +
                    "  incrementvendorid\n" +
                    "  reportstructure\n" +
                    "  displaystructure\n" +
                    "  displaystructurestats\n" +
                    "  waitforsp\n" +
                    "  usercount [/print] [/withnames]\n" +
                    "  crawl <targets>\n" +
                    "  scan [/versions] [/replaceondelete] <targets>\n");
                    return EXIT_CODE.INVALID_PARAM_SPEC;
                }

                // explicit command
                {
                    // cmd is reused below for each switch, so after a switch loop it no longer
                    // holds the command name.
                    cmd = args[0].ToLower();
                    switch (cmd)
                    {
                        case OPTION_EXPORT:
                            {
                                ExportSettings();
                                break;
                            }
                        case OPTION_APPLY:
                            {
                                ApplySettingFromRegistry();
                                break;
                            }
                        case OPTION_INCREMENT_UPDATE_COUNT:
                            {
                                IncrementVendorUpdateCount();
                                break;
                            }
                        case OPTION_SET_VENDOR_ID:
                            {
                                // Only a missing id is caught here; a non-numeric id makes
                                // int.Parse throw, which reaches the general catch and returns
                                // INTERNAL_ERROR.
                                if (2 > args.Length)
                                {
                                    Logger.LogInternalError("Command missing vendor ID specification.");
                                    return EXIT_CODE.INVALID_PARAM_SPEC;
                                }
                                SetVendorId(int.Parse(args[1]));
                                break;
                            }
                        case OPTION_INCREMENT_VENDOR_ID:
                            {
                                IncrementVendorId();
                                break;
                            }
                        case OPTION_REPORT_STRUCTURE:
                            {
                                // Switches: /sql, /timeout N (SQL command timeout), /diag and
                                // /threads N. Each value is read with ++i, so a missing value
                                // raises IndexOutOfRangeException, which the local catch turns
                                // into INVALID_PARAM_SPEC.
                                uint threadCounter = 1;
                                for (i = 1; i < args.Length; ++i)
                                {
                                    cmd = args[i].ToLower();
                                    switch (cmd)
                                    {
                                        case "/sql":
                                            useSQL = true;
                                            break;
                                        case "/timeout":
                                            try
                                            {
                                                ++i;
                                                SqlUtil.SqlCommandTimeout = int.Parse(args[i]);
                                            }
                                            catch (Exception)
                                            {
                                                Logger.LogInternalError("Missing or invalid timeout number.");
                                                return EXIT_CODE.INVALID_PARAM_SPEC;
                                            }
                                            break;
                                        case "/diag":
                                            {
                                                Logger.maxVerbosity = Logger.Verbosity.debug;
                                                Diagnostic = true;
                                                break;
                                            }
                                        case "/threads":
                                            try
                                            {
                                                ++i;
                                                // Capped at 1000: "/threads 5000" gives 1000;
                                                // "/threads -1" fails in uint.Parse and is reported
                                                // as an invalid number.
                                                threadCounter = Math.Min(uint.Parse(args[i]), 1000);
                                            }
                                            catch (Exception)
                                            {
                                                Logger.LogInternalError("Missing or invalid maxThreads number.");
                                                return EXIT_CODE.INVALID_PARAM_SPEC;
                                            }
                                            break;
                                        default:
                                            Logger.LogInternalError("Invalid command parameters.");
                                            return EXIT_CODE.INVALID_PARAM_SPEC;
                                    }
                                }

                                // With /sql the structure comes from SqlUtil and any /threads
                                // value is not used.
                                if (useSQL)
                                {
                                    ReportStructureBySQL(false);
                                }
                                else
                                {
                                    ReportStructure(false, threadCounter);
                                }
                                break;
                            }
                        case OPTION_DISPLAY_STRUCTURE:
                            {
                                // Kernel reporting of log output is turned off for the console
                                // commands displaystructure, displaystructurestats and crawl.
                                Logger.ReportToKernel = false;
                                uint threadCounter = 1;
                                for (i = 1; i < args.Length; ++i)
                                {
                                    cmd = args[i].ToLower();
                                    switch (cmd)
                                    {
                                        case "/sql":
                                            useSQL = true;
                                            break;
                                        case "/timeout":
                                            try
                                            {
                                                ++i;
                                                SqlUtil.SqlCommandTimeout = int.Parse(args[i]);
                                            }
                                            catch (Exception)
                                            {
                                                Logger.LogInternalError("Missing or invalid timeout number.");
                                                return EXIT_CODE.INVALID_PARAM_SPEC;
                                            }
                                            break;
                                        case "/diag":
                                            {
                                                Logger.maxVerbosity = Logger.Verbosity.debug;
                                                Diagnostic = true;
                                                break;
                                            }
                                        case "/threads":
                                            try
                                            {
                                                ++i;
                                                threadCounter = Math.Min(uint.Parse(args[i]), 1000);
                                            }
                                            catch (Exception)
                                            {
                                                Logger.LogInternalError("Missing or invalid maxThreads number.");
                                                return EXIT_CODE.INVALID_PARAM_SPEC;
                                            }
                                            break;
                                        default:
                                            Logger.LogInternalError("Invalid command parameters.");
                                            return EXIT_CODE.INVALID_PARAM_SPEC;
                                    }
                                }
                                if (useSQL)
                                {
                                    ReportStructureBySQL(true);
                                }
                                else
                                {
                                    ReportStructure(true, threadCounter);
                                }
                                break;
                            }
                        case OPTION_DISPLAY_STRUCTURE_STATS:
                            {
                                Logger.ReportToKernel = false;
                                // Same switches as displaystructure except /threads, which here
                                // falls to the default branch and is rejected.
                                for (i = 1; i < args.Length; ++i)
                                {
                                    cmd = args[i].ToLower();
                                    switch (cmd)
                                    {
                                        case "/sql":
                                            useSQL = true;
                                            break;
                                        case "/timeout":
                                            try
                                            {
                                                ++i;
                                                SqlUtil.SqlCommandTimeout = int.Parse(args[i]);
                                            }
                                            catch (Exception)
                                            {
                                                Logger.LogInternalError("Missing or invalid timeout number.");
                                                return EXIT_CODE.INVALID_PARAM_SPEC;
                                            }
                                            break;
                                        case "/diag":
                                            {
                                                Logger.maxVerbosity = Logger.Verbosity.debug;
                                                Diagnostic = true;
                                                break;
                                            }
                                        default:
                                            Logger.LogInternalError("Invalid command parameters.");
                                            return EXIT_CODE.INVALID_PARAM_SPEC;
                                    }
                                }
                                if (useSQL)
                                {
                                    ReportStructureStatsBySQL();
                                }
                                else
                                {
                                    ReportStructureStats();
                                }
                                break;
                            }
                        case OPTION_CRAWL:
                            {
                                Logger.ReportToKernel = false;
                                // crawl takes only args[1] as its target specification; any
                                // further arguments are not read.
                                if (2 > args.Length)
                                {
                                    Logger.LogInternalError("Command missing targets specification.");
                                    return EXIT_CODE.INVALID_PARAM_SPEC;
                                }
                                Crawl(ParseTargets(args[1]));
                                break;
                            }
                        case OPTION_SCAN:
                            {
                                if (2 > args.Length)
                                {
                                    Logger.LogInternalError("Command missing targets specification.");
                                    return EXIT_CODE.INVALID_PARAM_SPEC;
                                }
                                try
                                {
                                    bool scanOldVersions = false;
                                    bool replaceOnDelete = false;
                                    DateTime? scanModifiedSince = null;
                                    // Used when /concurrency is not given; Scan clamps whatever
                                    // value ends up here.
                                    int paralellDownloads = 5;
                                    for (i = 1; i < (args.Length - 1); ++i)
                                    {
                                        cmd = args[i].ToLower();
                                        switch (cmd)
                                        {
                                            case "/diag":
                                                {
                                                    Logger.maxVerbosity = Logger.Verbosity.debug;
                                                    Diagnostic = true;
                                                    break;
                                                }
                                            case "/versions":
                                                scanOldVersions = true;
                                                break;
                                            case "/replaceondelete":
                                                replaceOnDelete = true;
                                                break;
                                            case "/sql":
                                                useSQL = true;
                                                break;
                                            case "/timeout":
                                                try
                                                {
                                                    ++i;
                                                    SqlUtil.SqlCommandTimeout = int.Parse(args[i]);
                                                }
                                                catch (Exception)
                                                {
                                                    Logger.LogInternalError("Missing or invalid timeout number.");
                                                    return EXIT_CODE.INVALID_PARAM_SPEC;
                                                }
                                                break;
                                            case "/lastmodified":
                                                try
                                                {
                                                    // Cut-offs are computed from the local time now:
                                                    // "week" means modified in the last 7 days, and
                                                    // "all" leaves the filter null, meaning no date
                                                    // limit. A missing value raises
                                                    // IndexOutOfRangeException, which the catch turns
                                                    // into INVALID_PARAM_SPEC.
                                                    switch (args[++i].ToLower())
                                                    {
                                                        case "all":
                                                            scanModifiedSince = null;
                                                            break;
                                                        case "day":
                                                            scanModifiedSince = DateTime.Now.AddDays(-1);
                                                            break;
                                                        case "week":
                                                            scanModifiedSince = DateTime.Now.AddDays(-7);
                                                            break;
                                                        case "month":
                                                            scanModifiedSince = DateTime.Now.AddMonths(-1);
                                                            break;
                                                        case "3months":
                                                            scanModifiedSince = DateTime.Now.AddMonths(-3);
                                                            break;
                                                        case "year":
                                                            scanModifiedSince = DateTime.Now.AddYears(-1);
                                                            break;
                                                        default:
                                                            Logger.LogInternalError("Invalid lastmodified date parameter.");
                                                            return EXIT_CODE.INVALID_PARAM_SPEC;
                                                    }
                                                }
                                                catch (Exception)
                                                {
                                                    Logger.LogInternalError("Missing or invalid last modified parameter.");
                                                    return EXIT_CODE.INVALID_PARAM_SPEC;
                                                }
                                                break;
                                            case "/concurrency":
                                                try
                                                {
                                                    ++i;
                                                    paralellDownloads = int.Parse(args[i]);
                                                }
                                                catch (Exception)
                                                {
                                                    Logger.LogInternalError("Missing or invalid concurrency number.");
                                                    return EXIT_CODE.INVALID_PARAM_SPEC;
                                                }
                                                break;
                                            default:
                                                Logger.LogInternalError("Invalid command parameters.");
                                                return EXIT_CODE.INVALID_PARAM_SPEC;
                                        }
                                    }

                                    // An empty target argument skips the scan, but "Scan
                                    // finished." is still logged and the exit code is OK.
                                    if (!String.IsNullOrEmpty(args[args.Length - 1]))
                                    {
                                        Scan(ParseTargets(args[args.Length - 1]), scanOldVersions, replaceOnDelete, paralellDownloads, scanModifiedSince);
                                    }
                                }
                                catch (ScanStopRequestedException)
                                {
                                }
                                finally
                                {
                                    Logger.LogToFile("Scan finished.", Logger.Verbosity.info);
                                }
                                break;
                            }
                        case OPTION_WAIT_FOR_SP:
                            {
                                if (2 > args.Length)
                                {
                                    Logger.LogInternalError("Command missing wait duration specification.");
                                    return EXIT_CODE.INVALID_PARAM_SPEC;
                                }
                                // The wait runs in this process and throws if the farm does not
                                // appear in time; a non-numeric duration ends as INTERNAL_ERROR.
                                WaitForSharepoint(int.Parse(args[1]));
                                break;
                            }
                        case OPTION_ASK_FOR_COMMAND:
                            {
                                for (i = 1; i < args.Length; ++i)
                                {
                                    cmd = args[i].ToLower();
                                    switch (cmd)
                                    {
                                        case "/sql":
                                            useSQL = true;
                                            break;
                                        case "/timeout":
                                            try
                                            {
                                                ++i;
                                                SqlUtil.SqlCommandTimeout = int.Parse(args[i]);
                                            }
                                            catch (Exception)
                                            {
                                                Logger.LogInternalError("Missing or invalid timeout number.");
                                                return EXIT_CODE.INVALID_PARAM_SPEC;
                                            }
                                            break;
                                        case "/diag":
                                            {
                                                Logger.maxVerbosity = Logger.Verbosity.debug;
                                                Diagnostic = true;
                                                break;
                                            }
                                        default:
                                            Logger.LogInternalError("Invalid command parameters.");
                                            return EXIT_CODE.INVALID_PARAM_SPEC;
                                    }
                                }

                                // Switches parsed here stay in force for every command the loop
                                // handles; the loop returns only on TERMINATE or by throwing.
                                DoCommandLoop();
                                break;
                            }
                        // Not listed in the usage text: for the root given in args[1] it prints
                        // each web's URL and file count, followed by each file's URL and size.
                        case "iter":
                            {
                                using (WebTreeEnumerator webTree = new WebTreeEnumerator(args[1]))
                                {
                                    foreach (SPWeb web in webTree)
                                    {
                                        Console.Out.WriteLine(web.Url + " - files: " + WebUtil.FileCount(web).ToString());
                                        foreach (SPFile file in new FilesEnumerator(web))
                                        {
                                            Console.Out.WriteLine(file.Url + " - size: " + file.Length.ToString());
                                        }
                                    }
                                }
                                break;
                            }
                        case OPTION_GET_USERS:
                            {
                                bool bPrintResults = false;
                                bool bPrintNames = false;
                                bool bDiag = false;

                                // In this command /diag is passed on to DetectUserCount for
                                // SPUserCounter instead of setting Diagnostic.
                                for(int j = 1; j < args.Length; ++j)
                                {
                                    cmd = args[j].ToLower();
                                    switch (cmd)
                                    {
                                        case "/withnames":
                                            bPrintNames = true;
                                            break;
                                        case "/print":
                                            bPrintResults = true;
                                            break;
                                        case "/diag":
                                            bDiag = true;
                                            break;
                                        case "/sql":
                                            useSQL = true;
                                            break;
                                        case "/timeout":
                                            try
                                            {
                                                ++j;
                                                SqlUtil.SqlCommandTimeout = int.Parse(args[j]);
                                            }
                                            catch (Exception)
                                            {
                                                Logger.LogInternalError("Missing or invalid timeout number.");
                                                return EXIT_CODE.INVALID_PARAM_SPEC;
                                            }
                                            break;
                                        default:
                                            Logger.LogInternalError("Invalid command parameters.");
                                            return EXIT_CODE.INVALID_PARAM_SPEC;
                                    }
                                }

                                DetectUserCount(bPrintResults, bPrintNames, bDiag);
                                break;
                            }

                        default:
                            Logger.LogInternalError("Unknown command.");
                            return EXIT_CODE.UNKNOWN_COMMAND;
                    }
                }

            }
            catch (SHPAdminObjectsInaccessibleException e)
            {
                // The order of the catch clauses matters: each specific type must come before the
                // final Exception handler, or it would map to INTERNAL_ERROR.
                Logger.LogError(REPORT_ERROR_CODE.ADMIN_OBJECTS_INACCESSIBLE, null, e);
                return EXIT_CODE.ADMIN_OBJECTS_INACCESSIBLE;
            }
            catch (InvalidTargetException e)
            {
                // The target is logged only when the exception carries a non-empty name; either
                // way the exit code is INVALID_PARAM_SPEC.
                if (!e.TargetName.Equals(""))
                {
                    Logger.LogError(REPORT_ERROR_CODE.UNKNOWN_TARGET, e.TargetName, e);
                }
                return EXIT_CODE.INVALID_PARAM_SPEC;
            }
            catch (CommException e)
            {
                Logger.LogError(REPORT_ERROR_CODE.KERNEL_COMM_ERROR, null, e);
                return EXIT_CODE.KERNEL_COMM_ERROR;
            }
            catch (UriFormatException e)
            {
                Logger.LogError(REPORT_ERROR_CODE.UNKNOWN_TARGET, null, e);
                return EXIT_CODE.INVALID_PARAM_SPEC;
            }
            catch (ConcurrentUpdateException e)
            {
                Logger.LogError(REPORT_ERROR_CODE.CONCURRENT_UPDATE_FAILED, null, e);
                return EXIT_CODE.CONCURRENT_UPDATE_FAILED;
            }
            catch (SqlException e)
            {
                // SqlException is reported as DATABASE_ERROR here, whereas DoCommandLoop reports
                // it as ADMIN_OBJECTS_INACCESSIBLE.
                Logger.LogError(REPORT_ERROR_CODE.DIRECT_SQL_ACCESS, null, e);
                return EXIT_CODE.DATABASE_ERROR;
            }
            catch (Exception e)
            {
                Logger.LogError(REPORT_ERROR_CODE.INTERNAL_ERROR, null, e);
                return EXIT_CODE.INTERNAL_ERROR;
            }

            return EXIT_CODE.OK;
        }

        public static int Main(string[] args)
        {
            // The raw arguments are logged before the debug wait, so a process held by the marker
            // file still shows in the log what it was asked to do.
            Logger.LogToFile(string.Format("**** SHPIO started. Args: '{0}'", String.Join(" ", args)), Logger.Verbosity.info);
            DoDebugWait();
            EXIT_CODE exitCode = _Main(args);
            Logger.LogToFile(string.Format("**** SHPIO finished. Exit code: {0} ({1})", exitCode.ToString(), (int)exitCode), Logger.Verbosity.info);
            // The EXIT_CODE enum value becomes the process exit code, and the same number is
            // written to the finish log line.
            return (int)exitCode;
        }

        #region RegistryGetters
        /// <summary>
        /// Returns a boxed bool, or null when the value is missing or cannot be converted. A DWORD
        /// 0 gives false and any other DWORD gives true; the string "True" gives true, while a
        /// string such as "1" makes Convert.ToBoolean throw and so returns null, and the caller
        /// then uses the default.
        /// </summary>
        private static object GetRegVal_Bool(Microsoft.Win32.RegistryKey key, string valueName)
        {
            try
            {
                object value = key.GetValue(valueName);
                if (null != value)
                {
                    value = Convert.ToBoolean(value);
                }
                return value;
            }
            catch (Exception)
            {
                return null;
            }

        }

        /// <summary>
        /// Returns a boxed int, or null when the value is missing or cannot be converted: the
        /// string "300" gives 300, while "abc", or a QWORD above Int32.MaxValue, throws inside the
        /// try and returns null.
        /// </summary>
        private static object GetRegVal_Int(Microsoft.Win32.RegistryKey key, string valueName)
        {
            try
            {
                object value = key.GetValue(valueName);
                if (null != value)
                {
                    value = Convert.ToInt32(value);
                }
                return value;
            }
            catch (Exception)
            {
                return null;
            }

        }
        #endregion


        /// <summary>
        /// Request loop with the plugin. Each request carries the result code of the previous
        /// command as four bytes, and the reply, up to 4096 bytes, is parsed into a RawPacket whose
        /// SHPIO_COMMAND attribute picks the action. NONE waits 2 seconds and polls again;
        /// TERMINATE returns. Command failures are caught, logged and reported on the next request,
        /// while communication failures leave the loop.
        /// </summary>
        private static void DoCommandLoop()
        {
            uint responseLength = 0;
            Byte[] responseBuffer = new Byte[4096];
            // One RawPacket is reused for every reply and is refilled by ParseBuffer on each pass.
            RawPacket reply = new RawPacket();

            REPORT_ERROR_CODE lastErrCode = REPORT_ERROR_CODE.OK;
            while (true)
            {
                responseLength = 0;

                byte[] replyBuf = BitConverter.GetBytes((uint)lastErrCode);
                // The first request carries OK, since no command has run yet.
                var code = Interop.Request(PLUGIN_ID.ESHAREPOINT, CCI.SHAREPOINT_SHPIO_COMMAND_REQUEST, replyBuf, (uint)replyBuf.Length, responseBuffer, (uint)responseBuffer.Length, out responseLength);

                // This check is outside the try block below, so a failed request ends the loop and
                // _Main handles the exception.
                CommUtil.HandleNODPROTResult(code);

                reply.ParseBuffer(responseBuffer, 0, (int)responseLength);

                uint shpioCommand = reply.GetAttributeDword(SBC.SHPIO_COMMAND);

                try
                {
                    // The code is reset before every command, so an error is reported once. If
                    // IMPORT_AV_SETTINGS fails with a concurrency conflict, the next request
                    // carries CONCURRENT_UPDATE_FAILED, and the request after a following NONE
                    // carries OK.
                    lastErrCode = REPORT_ERROR_CODE.OK;
                    if (shpioCommand != 0) Logger.LogToFile(string.Format("Received command: {0}", shpioCommand), Logger.Verbosity.info);
                    switch ((SHPIO_CMD)shpioCommand)
                    {
                        case SHPIO_CMD.NONE:
                            {
                                Thread.Sleep(2000);
                                break;
                            }


                        case SHPIO_CMD.TERMINATE:
                            {
                                return;
                            }

                        case SHPIO_CMD.EXPORT_AV_SETTINGS:
                            {
                                ExportSettings();
                                break;
                            }

                        case SHPIO_CMD.IMPORT_AV_SETTINGS:
                            {
                                byte[] attachmentData = reply.GetAttributeBinary(SBC.SHP_AVE_CONFIG_STRUCT);
                                {
                                    // The byte array is pinned so that PtrToStructure has a fixed
                                    // address to copy from; the handle can be freed right after,
                                    // because the structure is a copy.
                                    GCHandle handle = GCHandle.Alloc(attachmentData, GCHandleType.Pinned);
                                    var AVEConfig = (SHAREPOINT_AVE_CONFIG)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(SHAREPOINT_AVE_CONFIG));
                                    handle.Free();

                                    ApplySettings(AVEConfig);
                                }
                                break;
                            }
                        case SHPIO_CMD.INCREMENT_UPDATE_COUNT:
                            {
                                IncrementVendorUpdateCount();
                                break;
                            }
                        case SHPIO_CMD.INCREMENT_VENDOR_ID:
                            {
                                IncrementVendorId();
                                break;
                            }
                        case SHPIO_CMD.SET_VENDOR_ID:
                            {
                                SetVendorId((int)reply.GetAttributeDword(SBC.VENDOR_ID));
                                break;
                            }
                        case SHPIO_CMD.REPORT_STRUCTURE:
                            {
                                // With /sql given at startup the structure comes from SqlUtil;
                                // otherwise the thread count comes from the request, and 0 or 1
                                // runs serially.
                                if (useSQL)
                                {
                                    ReportStructureBySQL(false);
                                }
                                else
                                {
                                    uint maxThreadCount = reply.GetAttributeDword(SBC.SBC_COMMAND_ADDITIONAL_DATA);
                                    ReportStructure(false, maxThreadCount);
                                }
                                break;
                            }
                        case SHPIO_CMD.WAIT_FOR_SP:
                            {
                                // The wait happens inside this loop, so no request is sent until
                                // the farm is available or the wait times out.
                                WaitForSharepoint((int)reply.GetAttributeDword(SBC.WAIT_SECONDS));
                                break;
                            }

                        default:
                            {
                                // An unknown command is only logged; lastErrCode stays OK for the
                                // next request.
                                Logger.LogInternalError(string.Format("Unknown command: {0}", shpioCommand));
                                break;
                            }
                    }
                }
                catch (SHPAdminObjectsInaccessibleException e)
                {
                    lastErrCode = REPORT_ERROR_CODE.ADMIN_OBJECTS_INACCESSIBLE;
                    Logger.LogError(REPORT_ERROR_CODE.ADMIN_OBJECTS_INACCESSIBLE, null, e);
                }
                catch (System.Security.SecurityException e)
                {
                    lastErrCode = REPORT_ERROR_CODE.ADMIN_OBJECTS_INACCESSIBLE;
                    Logger.LogError(REPORT_ERROR_CODE.ADMIN_OBJECTS_INACCESSIBLE, null, e);
                }
                catch (SqlException e)
                {
                    lastErrCode = REPORT_ERROR_CODE.ADMIN_OBJECTS_INACCESSIBLE;
                    Logger.LogError(REPORT_ERROR_CODE.ADMIN_OBJECTS_INACCESSIBLE, null, e);
                }
                catch (CommException)
                {
                    // A failure in talking to the plugin is not turned into a result code; it ends
                    // the loop, and _Main returns KERNEL_COMM_ERROR.
                    throw;
                }
                catch (UriFormatException e)
                {
                    lastErrCode = REPORT_ERROR_CODE.UNKNOWN_TARGET;
                    Logger.LogError(REPORT_ERROR_CODE.UNKNOWN_TARGET, null, e);
                }
                catch (ConcurrentUpdateException e)
                {
                    lastErrCode = REPORT_ERROR_CODE.CONCURRENT_UPDATE_FAILED;
                    Logger.LogError(REPORT_ERROR_CODE.CONCURRENT_UPDATE_FAILED, null, e);
                }
                catch (Exception e)
                {
                    lastErrCode = REPORT_ERROR_CODE.INTERNAL_ERROR;
                    Logger.LogError(REPORT_ERROR_CODE.INTERNAL_ERROR, null, e);
                }
                
                // Idle polls (command 0) write nothing to the log, so the two-second NONE cycle
                // does not fill it.
                if (shpioCommand != 0) Logger.LogToFile(string.Format("Command finished with code: {0}", lastErrCode), Logger.Verbosity.info);
            }
        }
    }
}
