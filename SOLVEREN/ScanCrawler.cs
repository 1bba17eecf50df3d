/*
 * Scans SharePoint content by walking every web under each target, sending each file's metadata
 * and then its content to a scanning plugin, and acting on the verdict. PruneAndCountTargets keeps
 * the targets that open and counts webs and, up to a limit, files; these counts later divide
 * progress and decide countingWebsOnly. ScanTargetWebs runs either a sequential walk or a
 * queue-based pipeline of producers and worker threads. Both feed ProcessFile, then
 * ScanFileAndVersions, ScanFileVersion and HandleScanResult, which recycles, cleans or restores an
 * older version. The terminateScan and pauseScan flags and the processed counters are shared by
 * all threads.
 */
namespace SOLVEREN
{
    using Microsoft.SharePoint;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Threading;

    /// <summary>
    /// Main class handling crawling of targets and performing scan.
    /// </summary>
    internal class ScanCrawler : ScanCrawlerBase
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public ScanCrawler() : base()
        {
        }

        /// <summary>
        /// Iterates over specified targets. Validates them, counts files in them.  
        /// Builds new list of targets containing valid ones and sets implicit sum 
        /// of files to be scanned.
        /// </summary>
        /// <param name="targets">Original array of specified targets.</param>
        /// <returns>Array with validated target urls.</returns>
        protected override List<string> PruneAndCountTargets(string[] targets)
        {
            Logger.LogDbgToFile("Targets: " + string.Join(", ", targets));
            List<string> validTargets = new List<string>(targets.Length);
            Stopwatch stopWatch = Stopwatch.StartNew();
            int totalFilesToScan = 0;

            // Both totals are reset on every call, so a repeated prune does not add to earlier
            // counts. filesToScanCount stays 0 unless the last step of this method assigns it.
            filesToScanCount = 0;
            websToScanCount = 0;

            foreach (string target in targets)
            {
                try
                {
                    // A target counts as valid only if the whole web tree under it enumerates
                    // without an exception. A failure partway leaves the webs and files already
                    // counted in the totals but keeps the target out of the returned list.
                    using (WebTreeEnumerator webEnumerator = new WebTreeEnumerator(target))
                    {
                        foreach (SPWeb web in webEnumerator)
                        {
                            // With a cutoff set, webs whose last item change is older than
                            // ScanModifiedSince are neither counted nor reported, matching the
                            // skip in both scan paths.
                            if (ScanModifiedSince != null)
                            {
                                if (web.LastItemModifiedDate < ScanModifiedSince)
                                {
                                    continue;
                                }
                            }

                            websToScanCount++;
                            // we could continue enumerating Webs to get right WebsCount,
                            // but that could take long on huge structure of (nested) subwebs
                            ReportEstimationProgress(web.Url);

                            // Files are counted only for the first MAX_WEBS_FOR_FILE_COUNT webs.
                            // Once the web count passes that limit the file total is incomplete;
                            // it is discarded below and progress falls back to counting webs.
                            if (websToScanCount <= MAX_WEBS_FOR_FILE_COUNT)
                            {
                                totalFilesToScan += WebUtil.FileCount(web);
                            }
                        }
                        // The target is added only after its whole tree has been enumerated, so
                        // the returned list keeps the order of the input array minus the failed
                        // entries.
                        validTargets.Add(target);
                    }
                }
                catch (UriFormatException invalidUriEx)
                {
                    Logger.LogError(REPORT_ERROR_CODE.UNKNOWN_TARGET, target, invalidUriEx);
                }
                catch (FileNotFoundException fileNotFoundEx)
                {
                    Logger.LogError(REPORT_ERROR_CODE.UNKNOWN_TARGET, target, fileNotFoundEx);
                }
                catch (DirectoryNotFoundException dirNotFoundEx)
                {
                    Logger.LogError(REPORT_ERROR_CODE.UNKNOWN_TARGET, target, dirNotFoundEx);
                }
                catch (UnauthorizedAccessException unauthorizedEx)
                {
                    Logger.LogError(REPORT_ERROR_CODE.NOT_AUTHORIZED, target, unauthorizedEx);
                }
                catch (SPSiteLockedException lockedEx)
                {
                    Logger.LogError(REPORT_ERROR_CODE.SITE_LOCKED, target, lockedEx);
                }
                catch (SPException spEx)
                {
                    Logger.LogError(REPORT_ERROR_CODE.ACCESS_DENIED, target, spEx);
                }
                catch (Exception ex)
                {
                    // Other exception types are matched by message text. Only those containing
                    // "Failed to open" mark the target as unknown; any other exception is rethrown
                    // and ends pruning for all remaining targets.
                    if (ex.Message.Contains("Failed to open"))
                    {
                        Logger.LogError(REPORT_ERROR_CODE.UNKNOWN_TARGET, target, ex);
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            stopWatch.Stop();

            // With no target left the scan cannot go on, so an InvalidTargetException is thrown
            // instead of returning an empty list.
            if (validTargets.Count == 0)
            {
                throw new InvalidTargetException("");
            }

            // If the limit were 100 and 150 webs matched, files from the first 100 webs would be
            // counted and the rest would not, so per-file progress would be wrong and web-based
            // progress is used instead.
            if (websToScanCount > MAX_WEBS_FOR_FILE_COUNT)
            {
                countingWebsOnly = true;
            }

            if (countingWebsOnly)
            {
                LogDbg(string.Format("{0:F3} sec, Total webs: {1}",
                                stopWatch.ElapsedMilliseconds / 1000.0D,
                                websToScanCount));
            }
            else
            {
                LogDbg(string.Format("{0:F3} sec, Total webs: {1}, Total files: {2}",
                                stopWatch.ElapsedMilliseconds / 1000.0D,
                                websToScanCount,
                                totalFilesToScan));
            }

            // filesToScanCount is the divisor for per-file progress in ProcessFile. It is only set
            // when per-file progress is in use; otherwise it keeps the 0 set at the start.
            if (!countingWebsOnly)
            {
                filesToScanCount = totalFilesToScan;
            }
            return validTargets;
        }


        /// <summary>
        /// Crawls webs and calls scan of all contained files.
        /// </summary>
        /// <param name="validTargets"></param>
        protected override void ScanPrunedTargetWebs(List<string> validTargets)
        {
            // Each target is enumerated again here rather than reusing the counting pass. A
            // failure to open a target is logged and the next target is tried.
            foreach (string target in validTargets)
            {
                try
                {
                    using (WebTreeEnumerator webEnumerator = new WebTreeEnumerator(target))
                    {
                        foreach (SPWeb web in webEnumerator)
                        {
                            // Webs and files older than the cutoff are left out, as in pruning
                            // and in the parallel pipeline.
                            if (ScanModifiedSince != null && web.LastItemModifiedDate < ScanModifiedSince)
                            {
                                continue;
                            }
                            // An UnauthorizedAccessException inside the file loop abandons the
                            // remaining files of this web; it is logged against the web URL and
                            // the walk moves to the next web.
                            try
                            {
                                LogDbg("Web: " + web.Url);

                                FilesEnumerator fileEnum = new FilesEnumerator(web);
                                foreach (SPFile file in fileEnum)
                                {
                                    // Files are also filtered by their own modification time,
                                    // since a web that passed the web-level check can still hold
                                    // older files.
                                    if (ScanModifiedSince != null && file.TimeLastModified < ScanModifiedSince)
                                    {
                                        continue;
                                    }
                                    LogDbg(" " + file.Url + " - size: " + file.Length);

                                    try
                                    {
                                        ProcessFile(file, web);
                                    }
                                    catch (FileScanException ex)
                                    {
                                        // ProcessFile itself logs ordinary FileScanExceptions and
                                        // rethrows those wrapping a CommException, so this handler
                                        // mainly passes the latter on, which ends the walk over
                                        // all targets.
                                        if (ex.InnerException != null && ex.InnerException is CommException)
                                        {
                                            throw ex;
                                        }
                                        Logger.LogError(ex.ReportErrorCode, ex.FileName, ex);
                                    }
                                }
                            }
                            catch (UnauthorizedAccessException unauthorizedEx)
                            {
                                Logger.LogError(REPORT_ERROR_CODE.NOT_AUTHORIZED, web.Url, unauthorizedEx);
                            }
                            // The web is counted even when its files failed with an access error,
                            // so per-web progress still reaches its end.
                            _proccessedWebsCount++;

                            if (countingWebsOnly)
                            {
                                // Per-web progress maps processed webs onto 95 points above
                                // ESTIMATION_PROGRESS_MAX_PERCENT with integer division; for
                                // example 30 of 120 webs gives 30*95/120 = 23 points added.
                                ReportScanProgress(_proccessedWebsCount * 95 / websToScanCount + ESTIMATION_PROGRESS_MAX_PERCENT);
                            }
                        }
                    }
                }
                catch (FileNotFoundException fileNotFoundEx)
                {
                    Logger.LogError(REPORT_ERROR_CODE.UNKNOWN_TARGET, target, fileNotFoundEx);
                }
                catch (UnauthorizedAccessException unauthorizedEx)
                {
                    Logger.LogError(REPORT_ERROR_CODE.NOT_AUTHORIZED, target, unauthorizedEx);
                }
            }
        }


        /// <summary>
        /// Crawls webs and calls scan of all contained files in parallel threads.
        /// </summary>
        /// <param name="validTargets"></param>
        protected void ScanPrunedTargetWebs_Parallel(List<string> validTargets)
        {
            // The files queue is bounded at 40 entries per worker, so 4 workers give 160. The web
            // URL queue is bounded at 30.
            BlockingQueue<FileMetadata> filesQueue = new BlockingQueue<FileMetadata>(_parallelDownloads * 40);
            BlockingQueue<string> webURLQueue = new BlockingQueue<string>(30);

            // Pipeline order: the web producer enumerates the targets into webURLQueue with the
            // modification cutoff. The file producer turns those URLs into file metadata in
            // filesQueue, and each worker takes from filesQueue and calls ProcessFile.
            AsyncWebTreeProducer webURLProducer = new AsyncWebTreeProducer(validTargets.ToArray(), webURLQueue, ScanModifiedSince);
            webURLProducer.Start();

            AsyncFileProducer fileMetadataProducer = new AsyncFileProducer(webURLQueue, filesQueue, ScanModifiedSince);
            fileMetadataProducer.Start();

            List<WorkerThread> workers = new List<WorkerThread>(_parallelDownloads);
            // Workers are named "T" plus their index, so four workers are T0 to T3. ProcessFile
            // runs on all of them at once, which is why its counters are updated with Interlocked.
            for (int i = 0; i < _parallelDownloads; i++)
            {
                WorkerThread worker = new WorkerThread(filesQueue,
                        new SOLVEREN.ProcessFileDelegate(this.ProcessFile), "T" + i);
                worker.Start();
                workers.Add(worker);
            }

            // This thread only monitors. Every 500 ms it checks for cancellation or for the file
            // producer finishing, and in per-web mode it copies the producer's processed-web count
            // into progress.
            while (!terminateScan && !fileMetadataProducer.IsFinished)
            {
                if (countingWebsOnly)
                {
                    _proccessedWebsCount = fileMetadataProducer.ProcessedWebs;
                    ReportScanProgress(_proccessedWebsCount * 95 / websToScanCount + ESTIMATION_PROGRESS_MAX_PERCENT);
                }

                // actually just "idleness" but since we just monitor state here...
                Thread.Sleep(500);
            }

            // On cancellation both queues are dismissed before the workers are joined.
            if (terminateScan)
            {
                Logger.LogToFile("Scan canceled.", Logger.Verbosity.info);
                webURLQueue.DismissQueue(true);
                filesQueue.DismissQueue(true);
            }
            else
            {
                // 100 is reported as soon as the file producer finishes, which can be before the
                // workers have finished files still in the queue.
                ReportScanProgress(100);
            }

            // Wait for all scanning workers to finish.
            foreach (WorkerThread worker in workers)
            {
                // All workers are joined before any error is raised, so no worker is still running
                // when this method throws.
                worker.Join();
            }
            // Check for catastrophical exception which caused forced termination of scanner.
            foreach (WorkerThread worker in workers)
            {
                // Only the first terminating exception in worker order is rethrown; any others are
                // not reported here.
                if (worker.ThreadTerminatingException != null)
                {
                    throw worker.ThreadTerminatingException;
                }
            }

            // Queue statistics are logged only after a normal finish, since a worker exception
            // above skips these lines.
            Logger.LogToFile("WebURLQueue " + webURLQueue.ToString(), Logger.Verbosity.info);
            Logger.LogToFile("FilesQueue " + filesQueue.ToString(), Logger.Verbosity.info);
        }


        /// <summary>
        /// Validating specified targets, counting files and webs and performing crawling.
        /// </summary>
        /// <param name="targets">Array of user specified targets.</param>
        /// <param name="crawlOnly">true if only counting of files should be performed, no scan.</param>
        public override void ScanTargetWebs(string[] targets, bool crawlOnly = false)
        {
            // The list from ScanTargetWebsCommon goes to one of the two scan paths after progress
            // is moved to the end of the estimation range.
            List<string> validTargets = ScanTargetWebsCommon(targets, crawlOnly);

            ReportScanProgress(ESTIMATION_PROGRESS_MAX_PERCENT);

            // ParallelDownloads above zero selects the threaded pipeline, whose worker count comes
            // from _parallelDownloads; zero or below uses the single-threaded walk.
            if (ParallelDownloads > 0)
            {
                ScanPrunedTargetWebs_Parallel(validTargets);
            }
            else
            {
                ScanPrunedTargetWebs(validTargets);
            }
        }

        /// <summary>
        /// Common function that handles single file and its versions.
        /// </summary>
        private void ProcessFile(SPFile file, SPWeb web)
        {
            // Called for every file on the sequential walk and from every worker in the parallel
            // one. While paused, callers block here and poll every 300 ms, so a pause holds a
            // worker before it logs or touches the file.
            while (pauseScan)
            {
                Thread.Sleep(300);
            }

            // The stop request is checked before the try below, so a stopped file is neither
            // scanned nor counted in the processed totals.
            if (terminateScan)
            {
                throw new ScanStopRequestedException();
            }

            Logger.SetIndentation(0);
            LogDbg(string.Format("WEB:{0} -> {1}, size: {2}; ", web == null ? "<>" : web.Url, file?.Url, file?.Length));
            Logger.ShiftIndentation(1);

            // file versions handling
            if (PrintFiles || SHPIO.Diagnostic)
            {
                // Version details are only logged here; whether versions are scanned is decided in
                // ScanFileAndVersions.
                if (file.Versions.Count > 0)
                {
                    Logger.ShiftIndentation(1);
                    LogDbg(string.Format("Versions: {0} ", file.Versions.Count));
                    Logger.ShiftIndentation(1);
                    foreach (SPFileVersion version in file.Versions)
                    {
                        LogDbg(string.Format("Label: {0}, size: {1}; ", version.VersionLabel, version.Size));
                    }
                    Logger.ShiftIndentation(-2);
                }
            }

            // fileSize is read inside the try, so a failing Length read leaves 0. Once read, it is
            // added to the processed bytes even if scanning then fails.
            long fileSize = 0;
            try
            {
                fileSize = file.Length;
                // With scan off, the file is only logged and counted, giving a crawl with file
                // totals but no engine calls.
                if (scan)
                {
                    ScanFileAndVersions(file, web);
                }
            }
            catch (ScanStopRequestedException)
            {
                // Setting terminateScan also stops the other workers, which check it at the start
                // of their next file.
                terminateScan = true;
                throw;
            }
            catch (FileScanException reportException)
            {
                // A FileScanException wrapping a CommException means the engine link failed. The
                // scan is stopped for all threads and the exception goes up to the enumerating
                // caller; other FileScanExceptions are logged and the next file continues.
                if (reportException.InnerException != null && reportException.InnerException is CommException)
                {
                    // implicitly set TRUE because we break enumerator so GUI receives ABORTED
                    terminateScan = true;
                    throw;
                }
                Logger.LogError(reportException.ReportErrorCode, reportException.FileName, reportException);
            }
            catch (UnauthorizedAccessException unauthorizedEx)
            {
                Logger.LogError(REPORT_ERROR_CODE.NOT_AUTHORIZED, GetFileDetails(file, null, web), unauthorizedEx);
            }
            catch (FileNotFoundException fileNotFoundEx)
            {
                Logger.LogError(REPORT_ERROR_CODE.ACCESS_DENIED, GetFileDetails(file, null, web), fileNotFoundEx);
            }
            catch (DirectoryNotFoundException dirNotFoundEx)
            {
                Logger.LogError(REPORT_ERROR_CODE.OBJECT_SCAN_FAILED, GetFileDetails(file, null, web), dirNotFoundEx);
            }
            catch (SPException spEx)
            {
                Logger.LogError(REPORT_ERROR_CODE.ACCESS_DENIED, GetFileDetails(file, null, web), spEx);
            }
            catch (Exception)
            {
                // Any exception type not listed above stops the whole scan and propagates, unlike
                // the listed types, which only log this file.
                terminateScan = true;
                throw;
            }
            finally
            {
                Logger.ShiftIndentation(-1);

                // order in finally block matters RaportProgress handles progress report for GUI
                Interlocked.Increment(ref _proccessedFileCount);
                Interlocked.Add(ref _processedBytes, fileSize);

                // Per-file progress: 50 processed of 200 counted files gives 50*95/200 = 23 points
                // above ESTIMATION_PROGRESS_MAX_PERCENT. In per-web mode the web loop or the
                // monitor loop reports progress instead.
                if (!countingWebsOnly)
                {
                    ReportScanProgress(_proccessedFileCount * 95 / filesToScanCount + ESTIMATION_PROGRESS_MAX_PERCENT);
                }
            }
        }


        /// <summary>
        /// Scans old versions when ScanOldVersions is on, then the current content. It passes along
        /// the ID of the newest old version that came back clean, so a DELETE verdict on the
        /// current file can restore it. Engine CommExceptions are wrapped in a FileScanException
        /// with OBJECT_SCAN_FAILED, which ProcessFile treats as a reason to stop the scan.
        /// </summary>
        private void ScanFileAndVersions(SPFile file, SPWeb web)
        {
            try
            {
                // 0 means no clean old version was found, and HandleScanResult then recycles the
                // file instead of restoring one.
                int latestCleanVersion = 0;

                if (ScanOldVersions && file.Versions.Count > 0)
                {
                    // #2334, scan old versions starting with the oldest -> newest
                    SPFileVersionCollection versions = file.Versions;
                    int[] versionIDs = new int[versions.Count];

                    for (int i = 0; i < versionIDs.Length; i++)
                    {
                        versionIDs[i] = versions[i].ID;
                    }
                    // Sorting the IDs ascending visits versions oldest first, so later clean
                    // results overwrite earlier ones. IDs 512, 1024 and 1536 with 1024 infected
                    // leave latestCleanVersion at 1536.
                    Array.Sort(versionIDs);

                    for (int i = 0; i < versionIDs.Length; i++)
                    {
                        SPFileVersion version = versions.GetVersionFromID(versionIDs[i]);
                        // A null lookup result skips that ID without stopping the loop.
                        if (version == null)
                        {
                            continue;
                        }

                        ResultAction action = ScanFileVersion(file, version, latestCleanVersion, web);
                        // Only NONE marks a version clean; SCAN_SKIPPED_BY_RULE, DELETED, CLEANED
                        // and ERROR do not. Empty versions return NONE without a scan, so they can
                        // become the restore target.
                        if (action == ResultAction.NONE)
                        {
                            latestCleanVersion = version.ID;
                        }
                    }
                }

                // Current file version never appears in file.Versions. Scan it as well.
                ScanFileVersion(file, null, latestCleanVersion, web);
            }
            catch (FileScanException)
            {
                // FileScanExceptions pass through unchanged so that their own error code is kept.
                throw;
            }
            catch (CommException commEx)
            {
                throw new FileScanException(REPORT_ERROR_CODE.OBJECT_SCAN_FAILED,
                    GetFileDetails(file, null, web), commEx);
            }
        }


        /// <summary>
        /// Returns the verdict for one version, or for the current content when version is null. It
        /// first asks the rules for a verdict on metadata alone and downloads the content only when
        /// that verdict neither skips nor deletes it. A CommException or stop request propagates;
        /// any other failure is logged and turned into ERROR.
        /// </summary>
        private ResultAction ScanFileVersion(SPFile file, SPFileVersion version, int latestCleanVersion, SPWeb web)
        {
            // Empty files and versions are never sent to the engine and are always reported clean.
            if ((version == null ? file.Length : version.Size) == 0L)
            {
                return ResultAction.NONE;
            }

            ResultAction result;
            Stream stream = null;

            try
            {
                Logger.LogDbgToFile(string.Format("File:{0}, version:{1} - size:{2}",
                    file.Url,
                    (version == null ? "<>" : version.VersionLabel),
                    file.Length));

                Logger.ShiftIndentation(1);

                //
                // First we ask 'ids_rule_scan' for a rule verdict before we even download the file.
                // This is the performance related part that was not present in ESHPIO14/COP4.
                //
                RawPacket outRawPacket = new RawPacket();

                // The same packet object carries the metadata into both requests; only the
                // precheck flag is swapped between them.
                AddFileMetadataToRawPacket(outRawPacket, file, web, version);

                outRawPacket.AddAttributeDword(SBC.IS_RULE_PRECHECK, 1);
                RawPacket inRawPacket = SendForRulesPrecheck(outRawPacket);

                // scanData is null here, which HandleScanResult logs as the first rule phase.
                result = HandleScanResult(inRawPacket, file, version, null, latestCleanVersion, web);

                // A skip rule or a successful recycle ends the work for this version without
                // downloading its content.
                if (ResultAction.SCAN_SKIPPED_BY_RULE == result || ResultAction.DELETED == result)
                {
                    return result;
                }

                //
                // Now that we know that file has to be downloaded, we do it and pass it over to 'ids_rule_scan'
                // for a malware scan.
                //
                outRawPacket.RemoveAttribute(SBC.IS_RULE_PRECHECK);
                outRawPacket.AddAttributeDword(SBC.PRECHECK_DONE, 1); // inform 'ids_rule_scan' that it already seen this call

                // Rule state returned by the precheck is copied into the scan request only when it
                // is non-empty.
                byte[] rulesState = inRawPacket.GetAttributeBinary(SBC.RULES_STATE);

                if (rulesState != null && rulesState.Length > 0)
                {
                    outRawPacket.AddAttributeBinary(SBC.RULES_STATE, rulesState);
                }

                // Download time is measured in Stopwatch ticks, from before the stream is opened
                // until ScanData has been built over it.
                long startStreamTimestamp = Stopwatch.GetTimestamp();
                if (version != null)
                {
                    stream = version.OpenBinaryStream();
                }
                else
                {
                    stream = file.OpenBinaryStream(SPOpenBinaryOptions.SkipVirusScan);
                }

                using (ScanData scData = new ScanData(stream))
                {
                    // A zero or negative difference is sent as 1, so the attribute is never 0.
                    long fileDownloadTime = Stopwatch.GetTimestamp() - startStreamTimestamp;

                    // Measure 'file download time' for both rule scan and malware scan.
                    outRawPacket.AddAttributeQword(SBC.FILE_DOWNLOAD_TIME, (fileDownloadTime > 0
                            ? (ulong)fileDownloadTime
                            : 1));

                    // The rule check time from the precheck reply is copied into the scan request
                    // when present, so both timings travel together.
                    object ruleCheckTime = inRawPacket.GetAttribute(SBC.FILE_RULECHECK_TIME);
                    if (ruleCheckTime != null)
                    {
                        outRawPacket.AddAttributeQword(SBC.FILE_RULECHECK_TIME, Convert.ToUInt64(ruleCheckTime));
                    }

                    // The scan request and the verdict handling both run inside the using, so
                    // ScanData is still open when HandleScanResult saves cleaned content from it.
                    inRawPacket = SendForScan(outRawPacket, file, version, scData, web);
                    result = HandleScanResult(inRawPacket, file, version, scData, latestCleanVersion, web);
                }
                return result;
            }
            catch (ScanStopRequestedException)
            {
                throw;
            }
            catch (CommException)
            {
                // A failed engine request ends the scan, so it reaches ScanFileAndVersions.
                throw;
            }
            catch (Exception ex)
            {
                // This catch also receives FileScanExceptions from StoreToTemp and the exceptions
                // HandleScanResult throws, so those end up as ERROR for this version.
                Logger.LogError(REPORT_ERROR_CODE.OBJECT_SCAN_FAILED,
                    GetFileDetails(file, version, web), ex);
                // Other per-version failures become ERROR results instead of exceptions. The
                // caller treats ERROR as not clean.
                return ResultAction.ERROR;
            }
            finally
            {
                // The stream is disposed in finally, so it is closed on every path, including
                // failures before or inside the ScanData block.
                Logger.ShiftIndentation(-1);
                if (stream != null)
                {
                    stream.Dispose();
                }
            }
        }


        /// <summary>
        /// Looks for a replacement when old versions were not scanned beforehand. Versions are
        /// scanned newest first with no clean ID, and the first whose verdict is neither DELETED
        /// nor ERROR is returned. Scanning here can recycle infected versions it passes, and null
        /// is returned when none qualifies or the file has no versions.
        /// </summary>
        private SPFileVersion FindCleanOldVersion(SPFile file, SPWeb web)
        {
            SPFileVersionCollection versions = file.Versions;
            int[] versionIDs = new int[versions.Count];

            for (int i = 0; i < versionIDs.Length; i++)
            {
                versionIDs[i] = versions[i].ID;
            }
            // we want "the previous version" now, not the oldest one
            Array.Sort(versionIDs);

            SPFileVersion oldVersion = null;
            for (int i = versionIDs.Length - 1; i >= 0; i--)
            {
                oldVersion = versions.GetVersionFromID(versionIDs[i]);

                ResultAction action = ScanFileVersion(file, oldVersion, 0, web);
                // NONE, CLEANED and SCAN_SKIPPED_BY_RULE all accept the version, so a version
                // skipped by a rule can be restored.
                if (action != ResultAction.DELETED && action != ResultAction.ERROR)
                {
                    break;
                }
                oldVersion = null;
            }
            return oldVersion;
        }


        /// <summary>
        /// Restores oldVersion as the current content: check out, restore by ID, check in with a
        /// comment naming both labels, then delete the infected version. Failures propagate to
        /// HandleScanResult, which logs DELETE_FAILED.
        /// </summary>
        private ResultAction ReplaceFileWithOldVersion(SPFile file, string fileDesc, SPFileVersion oldVersion, RawPacket rawAdditionalData = null)
        {
            ResultAction result;
            // The label is read before the restore changes the file, so it names the infected
            // content both in the comment and in the deletion.
            string infectedVersionLabel = GetFileVersionLabel(file);
            Logger.LogDbgToFile("Replacing file " + file.Name + " " + infectedVersionLabel + " with " + oldVersion.VersionLabel);

            try
            {
                // A check-out failure is logged as ACCESS_DENIED here and rethrown, so the caller
                // logs it again as DELETE_FAILED.
                file.CheckOut();
            }
            catch (Exception ex)
            {
                Logger.LogError(REPORT_ERROR_CODE.ACCESS_DENIED, fileDesc, ex);
                throw;
            }

            try
            {
                file.Versions.RestoreByID(oldVersion.ID);
                file.CheckIn(String.Format(commentOnReplaceTemplate, oldVersion.VersionLabel, infectedVersionLabel));

                result = ResultAction.CLEANED;
            }
            catch (Exception)
            {
                // Undoing the check-out on failure keeps the file from staying checked out after
                // the restore fails.
                file.UndoCheckOut();
                throw;
            }

            // Deletion runs only after a successful check-in, so a failure here comes after the
            // file has already been restored.
            DeleteInfectedVersion(file, infectedVersionLabel, fileDesc, rawAdditionalData);

            return result;
        }


        /// <summary>
        /// Writes the engine-cleaned content back to the file in shared memory mode. The shared
        /// stream is refreshed from ShMemFileName first; its modified memory is then copied into a
        /// MemoryStream and saved as the file's new binary content.
        /// </summary>
        private void SaveCleanedFileFromSharedMem(ScanData scanData, SPFile file)
        {
            CSharedTempStream shMemStream = scanData.GetSharedMemStream();

            if (shMemStream != null)
            {
                shMemStream.Update(scanData.ShMemFileName);

                using (Stream stream = new MemoryStream())
                {
                    if (stream.CanWrite)
                    {
                        scanData.SaveModifiedMemoryToStream(stream);
                    }
                    
                    stream.Flush();
                    // Rewinding before reading lets ReadBytes return everything written into the
                    // stream.
                    stream.Seek(0, SeekOrigin.Begin);

                    using (BinaryReader br = new BinaryReader(stream))
                    {
                        // The whole content is read into one byte array, with the length cast to
                        // int for ReadBytes.
                        file.SaveBinary(br.ReadBytes((int)stream.Length));
                    }
                }
            }
            else
            {
                // Without a shared stream there is nothing to save, so the exception makes
                // HandleScanResult undo the check-out and report CLEAN_FAILED.
                throw new IOException("Stream is in inconsistent state.");
            }
        }

        /// <summary>
        /// Temp-file mode: reads the file named in ScanData.TempFileName, which StoreToTemp wrote
        /// scrambled, then unscrambles it and saves it as the file's content.
        /// </summary>
        private void SaveCleanedFileFromTempFile(ScanData scanData, SPFile file)
        {
            using (FileStream cleanedFs = new FileStream(scanData.TempFileName, FileMode.Open))
            {
                byte[] buffer = new byte[cleanedFs.Length];  // may be 0 for special files
                // A single Read must fill the buffer; a short read is treated as an error rather
                // than saving partial content.
                if (buffer.Length != cleanedFs.Read(buffer, 0, buffer.Length))
                {
                    throw new IOException("Read of cleaned file returned less bytes than expected.");
                }
                // Unscrambling is needed because SendForScan always calls StoreToTemp with
                // scrambling on.
                UnscrambleBuffer(buffer);
                file.SaveBinary(buffer);
            }
        }


        /// <summary>
        /// Turns a reply packet into a ResultAction and performs the requested action. It is called
        /// twice per version: after the precheck with scanData null, and after the full scan with
        /// ScanData. SKIP_SCAN gives SCAN_SKIPPED_BY_RULE and LEAVE gives NONE. CLEAN or DELETE on
        /// an old version recycles it; on the current file, CLEAN saves cleaned content and DELETE
        /// restores or recycles.
        /// </summary>
        private ResultAction HandleScanResult(RawPacket scanResultsPacket, SPFile file, SPFileVersion version, ScanData scanData, 
            int latestCleanVersion, SPWeb web)
        {
            /* attributes:
             * RESULT_ACTION needed for rule scan packet
             * RESULT_VIRUSLOG, optional for rule scan packet
             * RESULT_VIRUSNAME - needed if something bad found, optional for rule scan packet
             * RESULT_INFECTED_FILE_MESSAGE - optional but common in rule scan packet
             */
            ResultAction action = ResultAction.NONE;

            // A reply without RESULT_ACTION is rejected with InvalidDataException, which
            // ScanFileVersion turns into ERROR.
            object resultAction = scanResultsPacket.GetAttribute(SBC.RESULT_ACTION);
            if (resultAction == null)
            {
                throw new InvalidDataException("Expected attribute missing in result buffer.");
            }

            SHAREPOINT_SCAN_ACTION scanAction = (SHAREPOINT_SCAN_ACTION)Convert.ToInt32(resultAction);

            // short version of action used for structured report misc attribute
            Logger.LogDbgToFile(string.Format("File {0}; rule phase {1}, action: {2}",
                file.Name, (scanData == null ? "1st" : "2nd"), scanAction));

            // SKIP_SCAN is special case of action using 'skip_scan' rule
            if (SHAREPOINT_SCAN_ACTION.SKIP_SCAN == scanAction)
            {
                action = ResultAction.SCAN_SKIPPED_BY_RULE;
            }

            else if (SHAREPOINT_SCAN_ACTION.LEAVE != scanAction)
            {
                // The detection type is attached to error reports only when it arrived as a
                // UInt32.
                RawPacket miscReport = null;
                object scanReportCode = scanResultsPacket.GetAttribute(SBC.RESULT_DETECTION_TYPE);
                if (scanReportCode is UInt32)
                {
                    miscReport = new RawPacket();
                    miscReport.AddAttributeDword(SBC.RESULT_DETECTION_TYPE, (UInt32)scanReportCode);
                }

                string fileDesc = GetFileDetails(file, version, web);
                LogDbg(string.Format("VIRUS: '{0}' in file '{1}'\n\tMsg: '{2}', action: {3}",
                    scanResultsPacket.GetAttributeWideString(SBC.RESULT_VIRUSNAME),
                    fileDesc,
                    scanResultsPacket.GetAttributeWideString(SBC.RESULT_VIRUSLOG),
                    scanAction));

                // Any other action for an old version leaves action at NONE.
                if (version != null)
                {
                    // scan detected something bad in a version
                    if (SHAREPOINT_SCAN_ACTION.CLEAN == scanAction || SHAREPOINT_SCAN_ACTION.DELETE == scanAction)
                    {
                        try
                        {
                            // Success is reported as DELETED, which in the precheck phase ends
                            // this version without downloading it.
                            version.Recycle();
                            action = ResultAction.DELETED;
                        }
                        catch (Exception delVersionEx)
                        {
                            Logger.LogError(REPORT_ERROR_CODE.DELETE_FAILED, fileDesc, delVersionEx, miscReport);
                            action = ResultAction.ERROR;
                        }
                    }
                }
                else
                {
                    // scan detected something bad in current version of the file
                    if (SHAREPOINT_SCAN_ACTION.CLEAN == scanAction)
                    {
                        // Cleaning needs the downloaded content, so CLEAN is only handled in the
                        // second phase, when ScanData exists.
                        if (scanData == null)
                        {
                            throw new ArgumentNullException("scanData");
                        }

                        try
                        {
                            String infectedVersionLabel = GetFileVersionLabel(file);
                            try
                            {
                                file.CheckOut();
                            }
                            catch (Exception checkOutEx)
                            {
                                Logger.LogError(REPORT_ERROR_CODE.ACCESS_DENIED, fileDesc, checkOutEx);
                                throw;
                            }

                            try
                            {
                                // The cleaned bytes come from shared memory or from the temp file,
                                // matching the way SendForScan passed the content to the engine.
                                if (_bUseShareMemStream)
                                {
                                    SaveCleanedFileFromSharedMem(scanData, file);
                                }
                                else
                                {
                                    SaveCleanedFileFromTempFile(scanData, file);
                                }
                                
                                String comment = String.Format(commentOnCleanTemplate, infectedVersionLabel);
                                file.CheckIn(comment);

                                action = ResultAction.CLEANED;
                            }
                            catch (Exception)
                            {
                                file.UndoCheckOut();
                                throw;
                            }

                            // If deleting the infected version throws, the outer catch replaces
                            // CLEANED with ERROR even though the cleaned content was already
                            // checked in.
                            DeleteInfectedVersion(file, infectedVersionLabel, fileDesc, miscReport);
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError(REPORT_ERROR_CODE.CLEAN_FAILED, fileDesc, ex, miscReport);
                            action = ResultAction.ERROR;
                        }
                    }
                    else if (SHAREPOINT_SCAN_ACTION.DELETE == scanAction)
                    {
                        try
                        {
                            SPFileVersion oldVersion = null;
                            // Replacement is tried only with ReplaceOnDelete set and at least one
                            // old version; otherwise the file is recycled.
                            if (ReplaceOnDelete && file.Versions.Count > 0)
                            {
                                if (ScanOldVersions)
                                {
                                    // With old versions already scanned, latestCleanVersion from
                                    // ScanFileAndVersions is used, and 0 means none was clean.
                                    // Without them, FindCleanOldVersion scans the versions now.
                                    if (latestCleanVersion != 0)
                                    {
                                        oldVersion = file.Versions.GetVersionFromID(latestCleanVersion);
                                    }
                                }
                                else
                                {
                                    oldVersion = FindCleanOldVersion(file, web);
                                }
                            }

                            if (oldVersion != null)
                            {
                                action = ReplaceFileWithOldVersion(file, fileDesc, oldVersion, miscReport);
                            }
                            else
                            {
                                // With no replacement available the whole file is recycled and
                                // DELETED is reported.
                                file.Recycle();
                                action = ResultAction.DELETED;
                            }
                        }
                        catch (Exception delEx)
                        {
                            Logger.LogError(REPORT_ERROR_CODE.DELETE_FAILED, fileDesc, delEx, miscReport);
                            action = ResultAction.ERROR;
                        }
                    }
                }
            }

            // Every reply handled without throwing goes through HandleReceivedCommand, whatever
            // the action.
            HandleReceivedCommand(scanResultsPacket);

            return action;
        }

        /// <summary>
        /// Adds the attributes the rules filter on: full display URL, bare name, size, modification
        /// time, version flag and label, and the modifying user's login when it can be resolved.
        /// Old versions use their own creation values; the current file uses its last modification
        /// values.
        /// </summary>
        private void AddFileMetadataToRawPacket(RawPacket inRawPacket, SPFile file, SPWeb web, SPFileVersion version)
        {
            // For website filter (since 13.3).
            inRawPacket.AddAttributeWideString(attrId: SBC.FILE_DISPLAYNAME, attrValue: web.Url + "/" + file.Url);

            // For "file name only" filter (since 15.2).
            inRawPacket.AddAttributeWideString(attrId: SBC.FILE_NAME_ONLY, attrValue: file.Name);

            SPUser createdBy = null;
            DateTime createDate;
            long size;

            uint fileFlags = 0;

            string fileVersion;

            if (version != null)
            {
                // FILE_FLAGS is the attribute that marks an old version as distinct from the
                // current file.
                fileFlags = (uint)FILE_FLAG.OLDVERSION;

                createDate = version.Created;
                size = version.Size;
                fileVersion = version.VersionLabel;

                try
                {
                    // A user lookup that throws SPException is ignored, and the login attribute is
                    // then left out.
                    createdBy = version.CreatedBy;
                }
                catch (SPException)
                {
                    // System.ArgumentException - Exception: An object that does not correspond to any user, group, or other principal in Microsoft SharePoint Foundation.
                }
            }
            else
            {
                createDate = file.TimeLastModified;
                size = file.Length;
                fileVersion = GetFileVersionLabel(file);

                try
                {
                    createdBy = file.ModifiedBy;
                }
                catch (SPException)
                {
                    // System.ArgumentException - Exception: An object that does not correspond to any user, group, or other principal in Microsoft SharePoint Foundation.
                }
            }

            inRawPacket.AddAttributeQword(SBC.FILE_SIZE, (ulong)size);
            // The time is sent as a UTC FILETIME, counted in 100-nanosecond intervals since 1601.
            inRawPacket.AddAttributeQword(SBC.FILE_TIME_MODIFIED, (ulong)createDate.ToFileTimeUtc());

            inRawPacket.AddAttributeDword(SBC.FILE_FLAGS, fileFlags);  // 0 = newest version; 1 = old version.
            inRawPacket.AddAttributeWideString(SBC.FILE_VERSION, fileVersion); // "111.222" Example: version.UIVersionLabel = "1.0", file.UIVersionLabel = "1.1"

            if (createdBy != null)
            {
                inRawPacket.AddAttributeWideString(attrId: SBC.FILE_MODIFIED_BY_USER_LOGIN,
                    attrValue: StripSPLoginPrefix(createdBy.LoginName));
            }
        }


        /// <summary>
        /// Sends the content to the plugin and returns its reply. The content travels either
        /// through shared memory from ScanData or through a scrambled temp file. Replies larger
        /// than the 2048-byte buffer are fetched with a second request by buffer ID, and scanTime
        /// accumulates the time of both requests.
        /// </summary>
        private RawPacket SendForScan(RawPacket inRawPacket, SPFile file, SPFileVersion version, ScanData scData, SPWeb web)
        {
            scanTime.Start();
            if (inRawPacket == null)
            {
                //
                // This way of the file scanning is obsolete.
                // From version 15 we use SOLVEREN_ids_rule_scan.dll for a file metadata pre-check too. 
                // So, it shouldn't be ever happen that inRawPacket == null beacuse it's allways created where is decided to scan a file.
                //
                inRawPacket = new RawPacket();

                AddFileMetadataToRawPacket(inRawPacket, file, web, version);
            }

            try
            {
                if (_bUseShareMemStream)
                {
                    inRawPacket.AddAttributeDword(SBC.STREAM_SHMEM_SIZE, scData.ShMemSize);
                    inRawPacket.AddAttributeDword(SBC.STREAM_SHMEM_DATA_SIZE, scData.ShMemDataSize);

                    if (scData.ShMemFileName != null && scData.ShMemFileName.Length > 0)
                    {
                        inRawPacket.AddAttributeWideString(SBC.STREAM_FILE_NAME, scData.ShMemFileName);
                    }

                    inRawPacket.AddAttributeWideString(SBC.STREAM_SHMEM_NAME, scData.ShMemName);
                }
                else // if (bUseShareMemStream == false)
                {
                    // The temp file is written scrambled, with FILE_ENCODED set to 1 alongside its
                    // name; the name is kept in ScanData for SaveCleanedFileFromTempFile.
                    String tempFileName = StoreToTemp(file, version, true, web);
                    scData.TempFileName = tempFileName;

                    inRawPacket.AddAttributeDword(SBC.FILE_ENCODED, 1);
                    inRawPacket.AddAttributeWideString(SBC.FILE_NAME, tempFileName);
                }

                uint resultSize = 0;
                uint result = 1;  // fail by default

                // serialize data to be sent                
                byte[] buffer = inRawPacket.Serialize();
                byte[] resultBuffer = new byte[2048];

                result = Interop.Request(
                    PLUGIN_ID.ESHAREPOINT,
                    CCI.SHAREPOINT_ONDEMAND_SCAN_FILE,
                    buffer,
                    (uint)buffer.Length,
                    resultBuffer,
                    (uint)resultBuffer.Length,
                    out resultSize);

                // The status code of each request goes through CommUtil.HandleNODPROTResult before
                // the reply is parsed.
                CommUtil.HandleNODPROTResult(result);

                // The shared stream is refreshed from ShMemFileName after the engine call, before
                // the reply is handled.
                if (_bUseShareMemStream)
                {
                    CSharedTempStream stream = scData.GetSharedMemStream();
                    stream.Update(scData.ShMemFileName);
                }

                RawPacket outRawPacket = new RawPacket(resultBuffer, 0, (int)resultSize);
                // RESULT_BUFFER_ID in the first reply means the full result has to be fetched
                // separately. The ID bytes and RESULT_BUFFER_SIZE drive a
                // SHAREPOINT_GET_SCAN_BUFFER request, and that reply is parsed into the same
                // packet object.
                if (outRawPacket.GetAttribute(SBC.RESULT_BUFFER_ID) != null)
                {
                    byte[] resBufferId = BitConverter.GetBytes(outRawPacket.GetAttributeDword(SBC.RESULT_BUFFER_ID));
                    resultBuffer = new byte[outRawPacket.GetAttributeDword(SBC.RESULT_BUFFER_SIZE)];

                    resultSize = 0;

                    result = Interop.Request(
                        PLUGIN_ID.ESHAREPOINT,
                        CCI.SHAREPOINT_GET_SCAN_BUFFER,
                        resBufferId,
                        (uint)resBufferId.Length,
                        resultBuffer,
                        (uint)resultBuffer.Length,
                        out resultSize);

                    CommUtil.HandleNODPROTResult(result);
                    outRawPacket.ParseBuffer(resultBuffer, 0, (int)resultSize);
                }

                return outRawPacket;
            }
            finally
            {
                scanTime.Stop();
            }
        }

        /// <summary>
        /// Builds "major.minor", so MajorVersion 3 and MinorVersion 2 give "3.2".
        /// </summary>
        private static string GetFileVersionLabel(SPFile file)
        {
            return string.Format("{0}.{1}", file.MajorVersion, file.MinorVersion);
        }

        /// <summary>
        /// Builds a one-line description for error reports. Property reads can throw, so any
        /// exception stops the building and the partial text is returned with a marker; error
        /// handlers can call it without a second failure.
        /// </summary>
        private static string GetFileDetails(SPFile file, SPFileVersion fileVersion, SPWeb web)
        {
            string details = "";

            try
            {
                if (web != null)
                {
                    details += "WebUrl:" + web.Url + ", ";
                }

                details += "FileUrl:" + file.Url;
                // A missing ModifiedBy leaves the value empty instead of throwing.
                details += ", ModifiedBy:" + file.ModifiedBy?.Email;
                details += ", TimeLastModified:" + file.TimeLastModified.ToString();
                details += ", UIVersion:" + file.UIVersionLabel;

                if (fileVersion != null)
                {
                    details += ", version: " + fileVersion.VersionLabel;
                }
            }
            catch (Exception)
            {
                details += " ...interruptedByException";
            }

            return details;
        }


        /**
         * Handles forwarding file's data to temporary file.
         * File is scrambled.
         * @param file object which path is to be retrieved
         * @param version Version of SPFile which wilul be stored to TEMP
         * @param scramble true if the data in temporary file should be scrambled
         */
        private string StoreToTemp(SPFile file, SPFileVersion version, bool scramble, SPWeb web)
        {
            // Copies the file or version content into a new temp file, returns its name, and adds
            // the elapsed time to tempTime. Any failure deletes the temp file and is wrapped in a
            // FileScanException with NOT_AUTHORIZED or EXPORT_TO_TEMP_FAILED.
            tempTime.Start();
            string tempFileName = null;

            try
            {
                // every file is stored as scrambled to prevent infected files from getting
                // into hands of scan engine. It will be openned as a stream for reading
                // while SHPIO itself reads the file to DataPacket using ordinary csharp file api.
                tempFileName = GetTempFileName();

                using (FileStream tempFileStream = new FileStream(tempFileName, FileMode.Create))
                {
                    // Current content is copied from the stream in 4096-byte chunks; an old
                    // version is read whole into memory with OpenBinary and written at once.
                    if (version == null)
                    {
                        using (Stream spObjectStream = file.OpenBinaryStream(SPOpenBinaryOptions.SkipVirusScan))
                        {
                            byte[] storeBuffer = new byte[4096];
                            int scrambledBytes;

                            while (true)
                            {
                                // A Read of 0 ends the copy. Only the bytes read in each chunk are
                                // written, although the whole buffer is passed to ScrambleBuffer.
                                scrambledBytes = spObjectStream.Read(storeBuffer, 0, storeBuffer.Length);

                                if (scrambledBytes == 0)
                                {
                                    break;
                                }
                                else if (scramble) {
                                    ScrambleBuffer(storeBuffer);
                                }

                                tempFileStream.Write(storeBuffer, 0, scrambledBytes);
                            }
                        }
                    }
                    else
                    {
                        byte[] scrambledVer = version.OpenBinary();
                        if (scramble)
                        {
                            ScrambleBuffer(scrambledVer);
                        }

                        tempFileStream.Write(scrambledVer, 0, scrambledVer.Length);
                    }
                }

                return tempFileName;
            }
            catch (UnauthorizedAccessException unauthorizedEx)
            {
                // DeleteTemp runs before rethrowing, so a partly written temp file is not left
                // behind.
                DeleteTemp(tempFileName);
                throw new FileScanException(REPORT_ERROR_CODE.NOT_AUTHORIZED,
                    GetFileDetails(file, version, web), unauthorizedEx);
            }
            catch (Exception ex)
            {
                DeleteTemp(tempFileName);
                throw new FileScanException(REPORT_ERROR_CODE.EXPORT_TO_TEMP_FAILED,
                    GetFileDetails(file, version, web), ex);
            }
            finally
            {
                tempTime.Stop();
            }
        }
    }
}
