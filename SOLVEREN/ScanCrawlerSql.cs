/*
 * Scans files read straight from the content database. It counts the targets, feeds file records
 * through a bounded queue to worker threads, and acts on the service's verdict for each file and
 * its older versions. ScanTargetWebs runs the shared setup, which calls PruneAndCountTargets;
 * ScanPrunedTargetWebs then starts an AsyncFileProducerSql and ParallelDownloads WorkerThreadSql
 * instances, which call ProcessFile for each record. Each file or version gets a metadata-only
 * rules precheck and, unless that settles it, a full scan with the content passed in shared
 * memory. Counters are shared between workers through Interlocked, and any worker can end the
 * whole scan by setting terminateScan.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Text;
using System.Collections.Generic;
using System.IO;
using Microsoft.SharePoint;

namespace SOLVEREN
{
    class ScanCrawlerSql : ScanCrawlerBase
    {
        /// <summary>
        /// Cleared for good as soon as any target counts zero files; while it stays true, the
        /// progress formula divides by filesToScanCount.
        /// </summary>
        private bool reportProgress = true;

        public ScanCrawlerSql()
            : base()
        {
        }

        protected override List<string> PruneAndCountTargets(string[] targets)
        {
            Logger.LogDbgToFile("Targets: " + string.Join(", ", targets));

            var targetsPruned = new List<string>(targets.Length);
            var cntTime = Stopwatch.StartNew();
            int viableFileCount = 0;
            filesToScanCount = 0;

            foreach (string target in targets)
            {
                try
                {
                    ReportEstimationProgress(target);

                    // A zero count turns off file-based progress and discards the count gathered
                    // so far, and later targets are no longer added; the target itself is still
                    // kept for scanning.
                    int result = SqlUtil.GetWebFileCount(target, ScanModifiedSince);
                    if (result == 0)
                    {
                        reportProgress = false;
                        viableFileCount = 0;
                    }
                    if (reportProgress)
                    {
                        viableFileCount += result;
                    }

                    // Only targets whose count succeeded are kept; each failure type below is
                    // logged with its own report code, and that target is skipped.
                    targetsPruned.Add(target);
                }
                // SPException is common when target web contains no files and access is denied
                catch (UriFormatException e)
                {
                    Logger.LogError(REPORT_ERROR_CODE.UNKNOWN_TARGET, target, e);
                    continue;
                }
                catch (FileNotFoundException e)
                {
                    Logger.LogError(REPORT_ERROR_CODE.UNKNOWN_TARGET, target, e);
                    continue;
                }
                catch (UnauthorizedAccessException e)
                {
                    Logger.LogError(REPORT_ERROR_CODE.NOT_AUTHORIZED, target, e);
                    continue;
                }
                catch (SPException e)
                {
                    // may occur when web is a sub-web of non-existing parent (parent deleted)
                    Logger.LogError(REPORT_ERROR_CODE.ACCESS_DENIED, target, e);
                    continue;
                }
                catch (InvalidOperationException e)
                {
                    Logger.LogError(REPORT_ERROR_CODE.DIRECT_SQL_ACCESS, target, e);
                    continue;
                }
                catch (InvalidTargetException e)
                {
                    Logger.LogError(REPORT_ERROR_CODE.UNKNOWN_TARGET, target, e);
                    continue;
                }
            }

            cntTime.Stop();

            // With nothing left to scan, the whole run fails instead of starting workers on an
            // empty list.
            if (targetsPruned.Count == 0)
            {
                throw new InvalidTargetException("");
            }

            LogDbg(string.Format("{0:F3} sec, Total sites: {1}, Total files: {2}",
                                 cntTime.ElapsedMilliseconds / 1000.0, targetsPruned.Count,
                                 viableFileCount));
            // This is zero whenever reportProgress was cleared, and in that case no scan progress
            // is computed from it.
            filesToScanCount = viableFileCount;
            return targetsPruned;
        }

        protected override void ScanPrunedTargetWebs(List<string> targets)
        {
            // Capacity grows with the worker count: 5 workers allow 500 queued records, so the
            // producer waits when the workers fall behind.
            var filesQueue = new BlockingQueue<FileMetadataSql>(_parallelDownloads * 100);

            AsyncFileProducerSql producer = new AsyncFileProducerSql(targets.ToArray(), filesQueue, ScanOldVersions, ScanModifiedSince);
            producer.Start();

            var workers = new List<WorkerThreadSql>(_parallelDownloads);
            // Workers are named T0, T1, and so on; all of them pull from the same queue and call
            // ProcessFile on their own threads.
            for (int i = 0; i < _parallelDownloads; i++)
            {
                var worker = new WorkerThreadSql(filesQueue, new ProcessFileDelegateSql(ProcessFile),
                                                 "T" + i.ToString());
                worker.Start();
                workers.Add(worker);
            }

            // The main thread only reports progress, every 500 ms. It leaves the loop when a
            // worker sets terminateScan or the producer has read every record, which can be before
            // the workers have emptied the queue.
            while (!terminateScan && !producer.IsFinished)
            {
                if (reportProgress)
                {
                    // Files map onto 5–100%: 40 of 200 files gives 40*95/200 + 5 = 24%, and the
                    // 95L keeps the product in long arithmetic.
                    ReportScanProgress((int)(_proccessedFileCount * 95L / filesToScanCount) + ESTIMATION_PROGRESS_MAX_PERCENT);
                }
                Thread.Sleep(500);
            }

            if (terminateScan)
            {
                Logger.LogToFile("Scan canceled.", Logger.Verbosity.info);
                // Dismisses the queued records so the workers stop instead of draining the rest.
                filesQueue.DismissQueue(true);
            }
            else
            {
                ReportScanProgress(100);
            }

            // make sure producer finished
            producer.WaitForFinish();
            // and wait for workers too
            foreach (var worker in workers)
            {
                worker.Join();
            }

            // Errors are rethrown only after every thread has ended: the producer's error comes
            // first, then the first failing worker in start order, and any further errors are
            // dropped.
            if (producer.ThreadTerminatingException != null)
            {
                throw producer.ThreadTerminatingException;
            }
            foreach (var worker in workers)
            {
                if (worker.ThreadTerminatingException != null)
                {
                    throw worker.ThreadTerminatingException;
                }
            }

            Logger.LogToFile("FilesQueue " + filesQueue.ToString(), Logger.Verbosity.info);
        }

        public override void ScanTargetWebs(string[] targets, bool crawlOnly = false)
        {
            // The shared setup resets the counters and fixes the scan or crawl mode before the
            // targets are counted.
            List<string> targetsPruned = ScanTargetWebsCommon(targets, crawlOnly);

            // Marks the end of the 0–5% estimation band before the workers start.
            ReportScanProgress(ESTIMATION_PROGRESS_MAX_PERCENT);
            ScanPrunedTargetWebs(targetsPruned);
        }

        /// <summary>
        /// Runs on worker threads. Per-file errors are logged and the scan goes on. A stop request,
        /// a CommException inside a FileScanException, or any unexpected exception sets
        /// terminateScan and is rethrown; this ends the worker, and the other workers stop at their
        /// next file.
        /// </summary>
        void ProcessFile(FileMetadataSql file)
        {
            // pause if requested
            while (pauseScan)
            {
                Thread.Sleep(300);
            }
            // stop if requested
            if (terminateScan)
            {
                throw new ScanStopRequestedException();
            }

            // Each file starts its log block at indentation 0, and the finally block undoes the
            // shift of 1 made here.
            Logger.SetIndentation(0);
            LogDbg(string.Format("{0}, size: {1}", file.path, file.size));
            Logger.ShiftIndentation(1);

            // The version listing is printed in crawl-only mode or when SHPIO.Diagnostic is set.
            if (PrintFiles || SHPIO.Diagnostic)
            {
                if (ScanOldVersions && file.Versions.Count > 0)
                {
                    Logger.ShiftIndentation(1);
                    LogDbg(string.Format("Versions count: {0} ", file.Versions.Count));
                    Logger.ShiftIndentation(1);
                    foreach (FileVersionMetadataSql ver in file.Versions)
                    {
                        LogDbg(string.Format("Label: {0}, size: {1}; ", ver.VersionLabel(), ver.size));
                    }
                    Logger.ShiftIndentation(-2);
                }
            }

            try
            {
                // In crawl-only mode nothing is sent to the service; the file is only listed and
                // counted.
                if (scan)
                {
                    ScanFileAndVersions(file);
                }
            }
            catch (ScanStopRequestedException)
            {
                terminateScan = true;
                throw;
            }
            catch (FileScanException e)
            {
                // A CommException means the service channel failed, so later files could not be
                // scanned either; the scan stops instead of logging this one file.
                if (e.InnerException != null && e.InnerException is CommException)
                {
                    terminateScan = true;
                    throw;
                }
                Logger.LogError(e.ReportErrorCode, e.FileName, e);
            }
            catch (UnauthorizedAccessException e)
            {
                Logger.LogError(REPORT_ERROR_CODE.NOT_AUTHORIZED, GetCompleteFileName(file), e);
            }
            catch (FileNotFoundException e)
            {
                Logger.LogError(REPORT_ERROR_CODE.ACCESS_DENIED, GetCompleteFileName(file), e);
            }
            catch (DirectoryNotFoundException e)
            {
                Logger.LogError(REPORT_ERROR_CODE.OBJECT_SCAN_FAILED, GetCompleteFileName(file), e);
            }
            catch (SPException e)
            {
                Logger.LogError(REPORT_ERROR_CODE.ACCESS_DENIED, GetCompleteFileName(file), e);
            }
            catch (Exception)
            {
                terminateScan = true;
                throw;
            }
            finally
            {
                Logger.ShiftIndentation(-1);
                // Releases the site and web that the file's SPFile was opened with.
                file.Dispose();

                // Counted even when the scan failed or was skipped, so progress can reach its end;
                // the size added comes from the record, not from bytes actually read.
                Interlocked.Increment(ref _proccessedFileCount);
                Interlocked.Add(ref _processedBytes, file.size);

                if (reportProgress)
                {
                    ReportScanProgress((int)(_proccessedFileCount * 95L / filesToScanCount) + ESTIMATION_PROGRESS_MAX_PERCENT);
                }
            }
        }

        /// <summary>
        /// Scans the older versions first, so the last clean one is known before the current file
        /// is judged. A CommException is wrapped as OBJECT_SCAN_FAILED with the CommException as
        /// inner exception, which ProcessFile treats as fatal.
        /// </summary>
        void ScanFileAndVersions(FileMetadataSql file)
        {
            try
            {
                FileVersionMetadataSql latestCleanVersion = null;
                if (ScanOldVersions && 0 < file.Versions.Count)
                {
                    foreach (FileVersionMetadataSql version in file.Versions)
                    {
                        Interlocked.Increment(ref _proccessedVersionCount);
                        ResultAction result = ScanFileVersion(file, version, null);
                        // Keeps the last version in list order whose scan returned NONE; versions
                        // that were skipped by rule, deleted or failed are not candidates for
                        // restoring.
                        if (result == ResultAction.NONE)
                        {
                            latestCleanVersion = version;
                        }
                    }
                }

                // The current file is passed with version null; latestCleanVersion is null when no
                // old version came back clean or old versions are not scanned.
                ScanFileVersion(file, null, latestCleanVersion);
            }
            catch (FileScanException)
            {
                throw;
            }
            catch (CommException e)
            {
                throw new FileScanException(REPORT_ERROR_CODE.OBJECT_SCAN_FAILED, GetCompleteFileName(file), e);
            }
        }

        /// <summary>
        /// Returns how the file or version was handled. A metadata-only rules precheck comes first,
        /// and if it skips or deletes, the content is never read. Otherwise the same packet, now
        /// marked PRECHECK_DONE and carrying the rule state, is sent with the content in shared
        /// memory for the full scan. Errors other than a stop request or a failed service request
        /// are logged and returned as ERROR.
        /// </summary>
        ResultAction ScanFileVersion(FileMetadataSql file, FileVersionMetadataSql version, FileVersionMetadataSql latestCleanVersion)
        {
            // file before throwing exception should be treated with _processedFileCount variable
            // version one should be incremented accordingly
            if ((version == null ? file.size : version.size) == 0)
            {
                // An empty file or version comes back NONE without any request.
                return ResultAction.NONE;
            }

            try
            {
                // first step prechek if file can be skipped based on rule (filename, size)
                Logger.LogDbgToFile(string.Format("File:{0}, version:{2} - size:{1}", file.name, file.size, version == null ? "<>" : version.VersionLabel()));

                ResultAction result;
                RawPacket precheckInRawPacket = new RawPacket();
                AddFileMetadataToRawPacket(precheckInRawPacket, file, version);
                precheckInRawPacket.AddAttributeDword(SBC.IS_RULE_PRECHECK, 1);
                RawPacket precheckOutRawPacket = SendForRulesPrecheck(precheckInRawPacket);

                // Without content, a CLEAN verdict on the current file cannot be carried out:
                // HandleScanResult throws for the null scanData, and the catch below turns that
                // into ERROR.
                result = HandleScanResult(precheckOutRawPacket, file, version, null, latestCleanVersion);
                if (ResultAction.SCAN_SKIPPED_BY_RULE == result || ResultAction.DELETED == result)
                {
                    // if scan has been skipped altogether or infected or malicious
                    return result;
                }

                // scan is not skipped now we want full scan
                // remove IS_RULE_PRECHECK - not widely valid

                RawPacket inRawPacket = precheckInRawPacket; // make sure main packet is the one with state received in precheck packet too

                inRawPacket.RemoveAttribute(SBC.IS_RULE_PRECHECK);
                inRawPacket.AddAttributeDword(SBC.PRECHECK_DONE, 1);

                // check if InRawPacket already contains ruleState => from precheck result
                byte[] ruleState = precheckOutRawPacket.GetAttributeBinary(SBC.RULES_STATE);
                if (ruleState != null && ruleState.Length > 0)
                {
                    // copy ruleState to inRawPacket
                    inRawPacket.AddAttributeBinary(SBC.RULES_STATE, ruleState);
                }

                long tmpStart = Stopwatch.GetTimestamp();
                // load data from SQL server and save it to shared memory stream
                using (var scanData = new ScanData(file.size))
                {
                    // Writes the content into a shared-memory stream sized from file.size, passing
                    // version, which is null for the current file.
                    SqlUtil.GetFileContent(scanData.GetSharedMemStream(), file, version);

                    // close file descriptor here
                    scanData.GetSharedMemStream().CloseFile();
                    // The file handle is closed and ReloadInfo runs before ShMemSize,
                    // ShMemDataSize and ShMemFileName are read for the packet below.
                    scanData.ReloadInfo();

                    long tmpLoadTime = Stopwatch.GetTimestamp() - tmpStart;
                    // The time is measured in Stopwatch ticks, not milliseconds, and the value
                    // sent is at least 1, so a zero reading is never reported.
                    inRawPacket.AddAttributeQword(SBC.FILE_DOWNLOAD_TIME, (tmpLoadTime > 0) ? (UInt64)tmpLoadTime : 1);

                    // send this to service
                    inRawPacket.AddAttributeDword(SBC.STREAM_SHMEM_SIZE, scanData.ShMemSize);
                    inRawPacket.AddAttributeDword(SBC.STREAM_SHMEM_DATA_SIZE, scanData.ShMemDataSize);

                    // A backing file name is sent only when the stream has one.
                    if (scanData.ShMemFileName != null && scanData.ShMemFileName.Length > 0)
                    {
                        inRawPacket.AddAttributeWideString(SBC.STREAM_FILE_NAME, scanData.ShMemFileName);
                    }

                    inRawPacket.AddAttributeWideString(SBC.STREAM_SHMEM_NAME, scanData.ShMemName);

                    // add rulecheck time to transfer this statistical information to the service
                    object rulecheckTime = precheckOutRawPacket.GetAttribute(SBC.FILE_RULECHECK_TIME);
                    if (rulecheckTime != null)
                    {
                        inRawPacket.AddAttributeQword(SBC.FILE_RULECHECK_TIME, Convert.ToUInt64(rulecheckTime));
                    }

                    RawPacket outRawPacket = SendForScan(inRawPacket);
                    // HandleScanResult gets scanData so that a CLEAN verdict can save the cleaned
                    // content still in shared memory; the using block releases it afterwards.
                    result = HandleScanResult(outRawPacket, file, version, scanData, latestCleanVersion); // can throw CommException

                    // scanData will be disposed now
                }

                return result;
            }
            catch (ScanStopRequestedException)
            {
                // A stop request must reach ProcessFile, which sets terminateScan.
                throw;
            }
            catch (CommException)
            {
                // So must a failed service request, which ScanFileAndVersions wraps as fatal.
                throw;
            }
            catch (SPException e)
            {
                Logger.LogError(REPORT_ERROR_CODE.ACCESS_DENIED, GetCompleteFileName(file, version), e);
                return ResultAction.ERROR;
            }
            catch (Exception e)
            {
                Logger.LogError(REPORT_ERROR_CODE.OBJECT_SCAN_FAILED, GetCompleteFileName(file, version), e);
                return ResultAction.ERROR;
            }
        }

        /// <summary>
        /// Walks the versions from the last index down and scans each until one comes back neither
        /// DELETED nor ERROR, then returns that one, or null if none does. With three versions
        /// where index 2 is DELETED and index 1 is NONE, index 1 is returned and index 0 is never
        /// scanned. The scans act on their verdicts, so infected versions passed over are recycled.
        /// </summary>
        FileVersionMetadataSql FindCleanOldVersion(FileMetadataSql file)
        {
            FileVersionMetadataSql cleanOldVersion = null;
            for (int i = file.Versions.Count - 1; i >= 0; i--)
            {
                cleanOldVersion = file.Versions[i];
                Interlocked.Increment(ref _proccessedVersionCount);
                ResultAction result = ScanFileVersion(file, cleanOldVersion, null);
                if (ResultAction.DELETED == result || ResultAction.ERROR == result)
                {
                    cleanOldVersion = null;
                    continue;
                }
                break;
            }
            return cleanOldVersion;
        }

        /// <summary>
        /// Checks out the file, restores oldVersion by its uiVersion, checks in with the replace
        /// comment, and then recycles the version with the record's label. A failed checkout is
        /// logged and rethrown; a failed restore or check-in undoes the checkout and rethrows,
        /// leaving the caller to log DELETE_FAILED.
        /// </summary>
        ResultAction ReplaceFileWithOldVersion(FileMetadataSql file, string fileDesc, FileVersionMetadataSql oldVersion, RawPacket rawAdditionalData = null)
        {
            ResultAction result;

            // check out file prior to restoring
            try
            {
                file.GetSPFile().CheckOut();
            }
            catch (System.Exception e)
            {
                // checkout e.g. from discussion "an object is currently held for review"
                Logger.LogError(REPORT_ERROR_CODE.ACCESS_DENIED, fileDesc, e);
                throw;
            }

            // update the target file by restoring the last clean file version
            try
            {
                file.GetSPFile().Versions.RestoreByID(oldVersion.uiVersion);

                file.GetSPFile().CheckIn(String.Format(commentOnReplaceTemplate, oldVersion.VersionLabel(), file.VersionLabel()));
                result = ResultAction.CLEANED;
            }
            catch (System.Exception)
            {
                file.GetSPFile().UndoCheckOut();
                throw;
            }

            // version is restored now, remove the infected one
            DeleteInfectedVersion(file.GetSPFile(), file.VersionLabel(), fileDesc, rawAdditionalData);

            return result;
        }

        /// <summary>
        /// The stream must still exist: Update is given the shared-memory file name before
        /// SaveBinary uploads the stream as the new content of the checked-out file.
        /// </summary>
        void SaveCleanedFileFromSharedMem(ScanData scanData, SPFile file)
        {
            CSharedTempStream shMemStream = scanData.GetSharedMemStream();
            if (shMemStream == null)
            {
                throw new IOException("Stream is in inconsistent state.");
            }

            shMemStream.Update(scanData.ShMemFileName);
            file.SaveBinary(shMemStream);
        }

        /// <summary>
        /// Turns the service's verdict into an action. SKIP_SCAN gives SCAN_SKIPPED_BY_RULE and
        /// LEAVE gives NONE. For an old version, CLEAN and DELETE both recycle it. For the current
        /// file, DELETE restores a clean older version when ReplaceOnDelete allows and otherwise
        /// recycles the file; CLEAN uploads the cleaned content and recycles the infected version.
        /// Any other action leaves NONE, and failed actions are logged and return ERROR.
        /// </summary>
        ResultAction HandleScanResult(RawPacket scanResultsPacket, FileMetadataSql file, FileVersionMetadataSql version,
            ScanData scanData, FileVersionMetadataSql latestCleanVersion)
        {
            ResultAction result = ResultAction.NONE;

            object resultAction = scanResultsPacket.GetAttribute(SBC.RESULT_ACTION);
            if (resultAction == null)
            {
                // Without RESULT_ACTION there is no verdict; ScanFileVersion catches this
                // exception and returns ERROR.
                throw new InvalidDataException("Expected attribute missing in result buffer.");
            }
            SHAREPOINT_SCAN_ACTION action = (SHAREPOINT_SCAN_ACTION)Convert.ToInt32(resultAction);
            // scanData is null only in the precheck phase, which the log marks as 1st.
            Logger.LogDbgToFile(string.Format("File {0}; rule phase {2} action: {1}", file.name, action, scanData == null ? "1st" : "2nd"));

            if (SHAREPOINT_SCAN_ACTION.SKIP_SCAN == action)
            {
                result = ResultAction.SCAN_SKIPPED_BY_RULE;
            }
            else
            {
                // RULES PRECHECK has performed one of the following actions with results:
                //       treat file as malware
                //       SKIP_BY_RULE 
                //			 NO ACTION - so we need to scan this file - make response again,
                if (action != SHAREPOINT_SCAN_ACTION.LEAVE)
                {
                    RawPacket extraInfo = null;
                    object detectionType = scanResultsPacket.GetAttribute(SBC.RESULT_DETECTION_TYPE);
                    // The detection type is attached to error reports only when it is present as a
                    // UInt32.
                    if (detectionType is UInt32)
                    {
                        extraInfo = new RawPacket();
                        extraInfo.AddAttributeDword(SBC.RESULT_DETECTION_TYPE, (UInt32)detectionType);
                    }

                    string fileDesc = GetCompleteFileName(file, version);
                    LogDbg(string.Format("VIRUS: '{0}' in file '{1}'\n\tMsg: '{2}', action: {3}", scanResultsPacket.GetAttributeWideString(SBC.RESULT_VIRUSNAME),
                                                                                                  fileDesc, scanResultsPacket.GetAttributeWideString(SBC.RESULT_VIRUSLOG), action));

                    if (version != null)
                    {
                        // CLEAN is handled like DELETE for an old version: the version is
                        // recycled.
                        if (action == SHAREPOINT_SCAN_ACTION.CLEAN || action == SHAREPOINT_SCAN_ACTION.DELETE)
                        {
                            try
                            {
                                version.GetSPFileVersion().Recycle();
                                result = ResultAction.DELETED;
                            }
                            catch (Exception e)
                            {
                                Logger.LogError(REPORT_ERROR_CODE.DELETE_FAILED, fileDesc, e, extraInfo);
                                result = ResultAction.ERROR;
                            }
                        }
                    }
                    else
                    {
                        // delete / replace file
                        if (action != SHAREPOINT_SCAN_ACTION.CLEAN)
                        {
                            // try to replace infected file
                            if (SHAREPOINT_SCAN_ACTION.DELETE == action)
                            {
                                try
                                {
                                    // search for the last clean file version
                                    FileVersionMetadataSql cleanOldVersion = null;
                                    // With ScanOldVersions the candidate was already found in
                                    // ScanFileAndVersions; otherwise the versions are scanned now,
                                    // starting from the last index.
                                    if (ReplaceOnDelete)
                                    {
                                        if (ScanOldVersions)
                                        {
                                            // search for the last scanned version
                                            cleanOldVersion = latestCleanVersion;
                                        }
                                        else
                                        {
                                            // search for the last clean version
                                            cleanOldVersion = FindCleanOldVersion(file);
                                        }
                                    }
                                    // When there is no clean candidate or ReplaceOnDelete is off,
                                    // the whole file is recycled.
                                    if (cleanOldVersion != null)
                                    {
                                        result = ReplaceFileWithOldVersion(file, fileDesc, cleanOldVersion, extraInfo);
                                    }
                                    else
                                    {
                                        file.GetSPFile().Recycle();
                                        result = ResultAction.DELETED;
                                    }
                                }
                                catch (Exception e)
                                {
                                    Logger.LogError(REPORT_ERROR_CODE.DELETE_FAILED, fileDesc, e, extraInfo);
                                    result = ResultAction.ERROR;
                                }
                            }
                        }
                        else
                        {
                            // Cleaned content exists only after the full scan; during the precheck
                            // scanData is null, so this throws and ScanFileVersion reports ERROR.
                            if (scanData == null)
                            {
                                throw new ArgumentNullException("scanData");
                            }

                            // clean infected file
                            try
                            {
                                try
                                {
                                    file.GetSPFile().CheckOut();
                                }
                                catch (System.Exception e)
                                {
                                    // checkout e.g. from discussion "an object is currently held for review"
                                    Logger.LogError(REPORT_ERROR_CODE.ACCESS_DENIED, fileDesc, e);
                                    throw;
                                }
                                try
                                {
                                    // update the target file and do a checkin
                                    SaveCleanedFileFromSharedMem(scanData, file.GetSPFile());

                                    // The label is that of the infected version being replaced by
                                    // the cleaned upload.
                                    string comment = string.Format(commentOnCleanTemplate, file.VersionLabel());
                                    file.GetSPFile().CheckIn(comment);

                                    result = ResultAction.CLEANED;
                                }
                                catch (System.Exception)
                                {
                                    file.GetSPFile().UndoCheckOut();
                                    throw;
                                }

                                // version is cleaned now, remove the infected one
                                DeleteInfectedVersion(file.GetSPFile(), file.VersionLabel(), fileDesc, extraInfo);
                            }
                            catch (System.Exception e)
                            {
                                // Any failure in checkout, upload or check-in lands here and is
                                // reported as CLEAN_FAILED; DeleteInfectedVersion logs its own
                                // failures without throwing.
                                Logger.LogError(REPORT_ERROR_CODE.CLEAN_FAILED, fileDesc, e, extraInfo);
                                result = ResultAction.ERROR;

                            }
                        }
                    }
                }
            }

            // it could also be response for PAUSE/STOP command
            HandleReceivedCommand(scanResultsPacket);

            return result;
        }

        /// <summary>
        /// Fills in the metadata the rules judge by: the path/name display name, the bare name,
        /// size, last-change time as a UTC FILETIME, flags, version label, and the editing user's
        /// login without its claims prefix. When a version is given, its own creation time, size,
        /// label and author are used and OLDVERSION is set.
        /// </summary>
        void AddFileMetadataToRawPacket(RawPacket inRawPacket, FileMetadataSql file, FileVersionMetadataSql version = null)
        {
            inRawPacket.AddAttributeWideString(SBC.FILE_DISPLAYNAME, file.path + "/" + file.name);
            inRawPacket.AddAttributeWideString(SBC.FILE_NAME_ONLY, file.name);

            UInt32 fileFlags = 0;

            DateTime fileTime;
            long fileSize;
            string fileVersion;
            string lastEditUser;

            if (version != null)
            {
                fileFlags |= (UInt32)FILE_FLAG.OLDVERSION;
                fileTime = version.timeCreated;
                fileSize = version.size;
                fileVersion = version.VersionLabel();
                lastEditUser = version.createdBy;
            }
            else
            {
                fileTime = file.timeLastModified;
                fileSize = file.size;
                fileVersion = file.VersionLabel();
                lastEditUser = file.modifiedBy;
            }

            inRawPacket.AddAttributeQword(SBC.FILE_SIZE, (UInt64)fileSize);
            inRawPacket.AddAttributeQword(SBC.FILE_TIME_MODIFIED, (UInt64)fileTime.ToFileTimeUtc());
            inRawPacket.AddAttributeDword(SBC.FILE_FLAGS, fileFlags);
            inRawPacket.AddAttributeWideString(SBC.FILE_VERSION, fileVersion);
            inRawPacket.AddAttributeWideString(SBC.FILE_MODIFIED_BY_USER_LOGIN, StripSPLoginPrefix(lastEditUser));
        }

        /// <summary>
        /// Sends the full-scan request and times it in scanTime; the finally block stops the watch
        /// even when the request throws. The first reply is read into 2048 bytes. When it carries
        /// RESULT_BUFFER_ID, the complete result is fetched with a second request that sends the
        /// id's bytes with a buffer of RESULT_BUFFER_SIZE bytes, and it is parsed into the same
        /// packet.
        /// </summary>
        RawPacket SendForScan(RawPacket inRawPacket)
        {
            scanTime.Start();
            try
            {
                UInt32 bytesWritten = 0;
                byte[] outBuffer = inRawPacket.Serialize();

                byte[] inBuffer = new byte[2048];
                CommUtil.HandleNODPROTResult(
                    Interop.Request(PLUGIN_ID.ESHAREPOINT, CCI.SHAREPOINT_ONDEMAND_SCAN_FILE,
                                    outBuffer, (UInt32)outBuffer.Length, inBuffer, (UInt32)inBuffer.Length,
                                    out bytesWritten
                    ));

                RawPacket retRawPacket = new RawPacket(inBuffer, 0, (Int32)bytesWritten);

                // check if extra data are attached
                if (retRawPacket.GetAttribute(SBC.RESULT_BUFFER_ID) != null)
                {
                    byte[] resultBufferId = BitConverter.GetBytes(retRawPacket.GetAttributeDword(SBC.RESULT_BUFFER_ID));
                    inBuffer = new byte[retRawPacket.GetAttributeDword(SBC.RESULT_BUFFER_SIZE)];
                    bytesWritten = 0;
                    CommUtil.HandleNODPROTResult(
                        Interop.Request(PLUGIN_ID.ESHAREPOINT, CCI.SHAREPOINT_GET_SCAN_BUFFER,
                                        resultBufferId, (UInt32)resultBufferId.Length, inBuffer, (UInt32)inBuffer.Length,
                                        out bytesWritten
                        ));
                    retRawPacket.ParseBuffer(inBuffer, 0, (Int32)bytesWritten);
                }
                return retRawPacket;
            }
            finally
            {
                scanTime.Stop();
            }
        }

        static string GetCompleteFileName(FileMetadataSql file, FileVersionMetadataSql version = null)
        {
            return SqlUtil.FileMetadataToStr(file, version);
        }

    }
}
