/*
 * Holds the machinery every crawler shares. It opens the service channel with Interop.Init on
 * construction and closes it with Interop.Shutdown on Dispose or finalization. It keeps the option
 * flags and the processed-object counters, and maps estimation and scan progress onto one 0–100
 * scale sent through CommUtil. A concrete crawler's ScanTargetWebs calls ScanTargetWebsCommon
 * first, which resets counters, fixes the mode switches and runs the subclass's
 * PruneAndCountTargets, and then runs ScanPrunedTargetWebs on the surviving targets. Worker
 * threads share the volatile pauseScan and terminateScan flags, and pause or stop commands from
 * the service end in WaitForContinue or ScanStopRequestedException.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Collections.Generic;
using System.Security.Principal;
using Microsoft.Win32;
using Microsoft.SharePoint;
using System.Text.RegularExpressions;

namespace SOLVEREN
{
    /// <summary>
    /// Must be disposed or finalized to release the channel opened in the constructor; Dispose
    /// suppresses finalization, so Interop.Shutdown runs once per instance when disposed
    /// explicitly.
    /// </summary>
    abstract class ScanCrawlerBase : IDisposable
    {
        /// <summary>
        /// Outcome of scanning one file or version; NONE means nothing was done to it, and the SQL
        /// crawler treats such a version as clean and usable for restoring.
        /// </summary>
        protected enum ResultAction
        {
            NONE = 0,
            SCAN_SKIPPED_BY_RULE,
            DELETED,
            CLEANED,
            ERROR
        };

        /// <summary>
        /// Check-in comment after a restore: {0} is the restored version label, {1} the label of
        /// the removed version; replaced by a resource string in the static constructor.
        /// </summary>
        protected static string commentOnReplaceTemplate = "Older version ({0}) restored by SOLVEREN Security. Original version ({1}) removed to Admin's Recycle Bin because of infection or rule match.";
        /// <summary>
        /// {0} is the label of the infected version that the cleaned content replaces.
        /// </summary>
        protected static string commentOnCleanTemplate = "Cleaned version of the original file version ({0}) uploaded by SOLVEREN Security. Infected version removed to Admin's Recycle Bin.";

        protected bool _verbose = false;
        protected bool _printFiles = false;
        protected bool _printDirs = false;
        protected bool _scanOldVersions = false;
        protected bool _replaceOnDelete = false;
        /// <summary>
        /// Number of worker threads the SQL crawler starts; its file queue holds 100 entries per
        /// worker.
        /// </summary>
        protected int _parallelDownloads = 5;
        /// <summary>
        /// Passed on unchanged to file counting and to the file producer.
        /// </summary>
        protected DateTime? _scanModifiedSince = null;

        protected int _proccessedWebsCount = 0;
        /// <summary>
        /// Incremented with Interlocked by worker threads, and the numerator of the scan progress
        /// formula.
        /// </summary>
        protected int _proccessedFileCount = 0;
        protected int _proccessedVersionCount = 0;
        protected int _processedFolderCount = 0;
        /// <summary>
        /// Sum of the recorded sizes of processed files, updated with Interlocked.Add.
        /// </summary>
        protected long _processedBytes = 0;

        protected int filesToScanCount = 0;			// total number of files to scan prior the scan (estimated)
        protected int websToScanCount = 0;		        // total number of webs to scan prior the scan (estimated)
        protected bool countingWebsOnly = false;	// flag marking custom mode for counting webs not files
        /// <summary>
        /// Highest percent sent so far; -1 lets the first report of 0 through, and
        /// ReportScanProgress never sends a value lower than or equal to it.
        /// </summary>
        protected int lastReportedProgress = -1;
        /// <summary>
        /// Started in ScanTargetWebsCommon; its elapsed seconds pick the estimation percent.
        /// </summary>
        protected Stopwatch estimationTime;

        public Stopwatch tempTime = new Stopwatch();
        /// <summary>
        /// Accumulates only the time spent inside SendForScan requests, across all workers.
        /// </summary>
        public Stopwatch scanTime = new Stopwatch();

        /// <summary>
        /// Estimation fills 0–5% of the bar; the SQL crawler maps file progress onto the remaining
        /// 95%.
        /// </summary>
        protected const int ESTIMATION_PROGRESS_MAX_PERCENT = 5; // percentual weight of estimation progress reporting in whole progress
        protected const int MAX_WEBS_FOR_FILE_COUNT = 5; // if webs number is less than this limit then count also all files

        /// <summary>
        /// Read by worker threads without locking, hence volatile; true while WaitForContinue
        /// polls, which makes ProcessFile callers sleep.
        /// </summary>
        protected volatile bool pauseScan = false;
        /// <summary>
        /// Once true, workers throw ScanStopRequestedException at their next file and the main loop
        /// dismisses the queue.
        /// </summary>
        protected volatile bool terminateScan = false;
        /// <summary>
        /// False in crawl-only mode, which turns both progress report methods into no-ops.
        /// </summary>
        protected bool scan = false;

        /// <summary>
        /// Evaluated once per instance as a field initializer; null when no usable directory
        /// exists, in which case GetTempFileName throws.
        /// </summary>
        protected readonly string tempDirPath = GetTempPath();
        protected static bool _bUseShareMemStream = true;

        protected abstract List<string> PruneAndCountTargets(string[] targets);
        protected abstract void ScanPrunedTargetWebs(List<string> validTargets);

        public abstract void ScanTargetWebs(string[] targets, bool crawlOnly);

        /// <summary>
        /// Win32 API: with uUnique 0 it creates an empty file with a unique name in lpPathName and
        /// returns 0 on failure.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        protected static extern UInt32 GetTempFileName(
           string lpPathName,
           string lpPrefixString,
           UInt32 uUnique,
           [Out] StringBuilder lpTempFileName);


        /// <summary>
        /// Swaps both comment templates for resource strings, passing the built-in text as the
        /// second argument; runs once before the first instance is created.
        /// </summary>
        static ScanCrawlerBase()
        {
            commentOnReplaceTemplate = Resources.GetResourceString(2100u, commentOnReplaceTemplate);
            commentOnCleanTemplate = Resources.GetResourceString(2101u, commentOnCleanTemplate);
        }

        public ScanCrawlerBase()
        {
            Logger.LogDbgToFile("ScanCrawler INIT");

            // A non-zero status means the channel could not be opened, so construction fails with
            // CommException rather than producing a crawler that cannot reach the service.
            UInt32 retrieveStatus = Interop.Init();
            if (retrieveStatus != 0)
            {
                throw new CommException("Failed to initialize communication subsystem.");
            }
        }

        ~ScanCrawlerBase()
        {
            Dispose();
        }

        public bool Verbose
        {
            get { return _verbose; }
            set { _verbose = value; }
        }

        public bool PrintFiles
        {
            get { return _printFiles; }
            set { _printFiles = value; }
        }

        public bool PrintDirs
        {
            get { return _printDirs; }
            set { _printDirs = value; }
        }

        public bool ScanOldVersions
        {
            get { return _scanOldVersions; }
            set { _scanOldVersions = value; }
        }

        public bool ReplaceOnDelete
        {
            get { return _replaceOnDelete; }
            set { _replaceOnDelete = value; }
        }

        public int ParallelDownloads
        {
            get { return _parallelDownloads; }
            set { _parallelDownloads = value; }
        }

        public DateTime? ScanModifiedSince
        {
            get { return _scanModifiedSince; }
            set { _scanModifiedSince = value; }
        }

        public int ProccessedWebsCount
        {
            get { return _proccessedWebsCount; }
        }

        public int ProccessedFileCount
        {
            get { return _proccessedFileCount; }
        }

        public int ProccessedVersionCount
        {
            get { return _proccessedVersionCount; }
        }

        public int ProcessedFolderCount
        {
            get { return _processedFolderCount; }
        }

        public long ProcessedBytes
        {
            get { return _processedBytes; }
        }

        /// <summary>
        /// Always writes to the debug log file; the console copy appears only in verbose mode,
        /// which ScanTargetWebsCommon turns on for crawl-only runs.
        /// </summary>
        public void LogDbg(string msg)
        {
            Logger.LogDbgToFile(msg);
            if (Verbose)
            {
                Console.Out.WriteLine(msg + "\r\n");
            }
        }

        public static string StripSPLoginPrefix(string loginWithPrefix)
        {
            // strip login with special SP prefix
            // eg. i:0#.w|domain\login -> domain\login
            string login = loginWithPrefix;
            // Matches "i:" or "c:", then "0", any two characters, one claim-type letter and a
            // pipe, plus an optional second pipe-terminated segment; e.g. "i:0#.f|membership|user"
            // loses "i:0#.f|" and then "membership|", leaving "user".
            const string SPLoginRegex = @"^[ic]\:0..[wsmrtcf]\|([^\|]*\|)?";
            Match regexMatch = Regex.Match(login, SPLoginRegex, RegexOptions.IgnoreCase);
            if (regexMatch.Success)
            {
                // Only the matched prefix is cut off, so a login without a prefix comes back
                // unchanged.
                login = login.Substring(regexMatch.Value.Length);
            }

            // Logs only when something was actually stripped.
            if (loginWithPrefix != login)
            {
                Logger.LogDbgToFile("StripSPLoginPrefix " + loginWithPrefix + " -> " + login);
            }

            return login;
        }

        public void Dispose()
        {
            // Pairs with Interop.Init in the constructor; suppressing finalization keeps the
            // finalizer from calling Shutdown a second time.
            Interop.Shutdown();
            GC.SuppressFinalize(this);
        }

        protected List<string> ScanTargetWebsCommon(string[] targets, bool crawlOnly)
        {
            // The web count is not reset here; only the file, version, folder and byte counters
            // start over for the new run.
            _proccessedVersionCount = _proccessedFileCount = _processedFolderCount = 0;
            _processedBytes = 0;
            // Reset so that the ReportScanProgress(0) below is actually sent.
            lastReportedProgress = -1;
            tempTime.Reset();
            scanTime.Reset();

            // Crawl-only mode turns on all printouts and clears scan, so nothing is sent for
            // scanning and no progress is reported.
            if (crawlOnly)
            {
                PrintFiles = true;
                PrintDirs = true;
                Verbose = true;
                scan = false;
            }
            else
            {
                // in scan mode override other switch settings (printouts etc.)
                PrintFiles = false;
                PrintDirs = false;
                Verbose = false;
                scan = true;
            }

            ReportScanProgress(0);

            estimationTime = Stopwatch.StartNew();
            LogDbg("Counting objects...");

            // The subclass returns only the targets that survived pruning and sets
            // filesToScanCount here.
            return PruneAndCountTargets(targets);
        }

        /// <summary>
        /// Blocks the calling thread and polls the service once per second until it answers RESUME
        /// or STOP, while pauseScan makes the other workers idle in ProcessFile. pauseScan is
        /// cleared before returning or throwing, so workers are not left paused after a stop.
        /// </summary>
        public void WaitForContinue()
        {
            pauseScan = true;
            while (true)
            {
                switch (CommUtil.ReportScanPaused())
                {
                    case ONDEMAND_COMMAND_CODE.RESUME:
                        pauseScan = false;
                        return;
                    case ONDEMAND_COMMAND_CODE.STOP:
                        pauseScan = false;
                        Logger.LogToFile("Scan stop requested...", Logger.Verbosity.info);
                        throw new ScanStopRequestedException();
                    default:
                        // Any other answer means the scan is still paused.
                        System.Threading.Thread.Sleep(1000);
                        break;
                }
            }
        }

        /// <summary>
        /// Picks a percent from the elapsed counting time alone, because the total is not known
        /// yet; e.g. 25 s elapsed falls in the 20–40 s band and reports 3%.
        /// </summary>
        protected void ReportEstimationProgress(string target)
        {
            if (scan)
            {
                int elapsedTimeSec = (int)estimationTime.Elapsed.TotalSeconds;
                uint estimationProgressPercent;
                // Allow some webs to be counted before estimation, but ensure not to be stuck at 0%.
                if (3 > elapsedTimeSec)
                {
                    estimationProgressPercent = 0;
                }
                else
                if (10 > elapsedTimeSec)
                {
                    estimationProgressPercent = 1;
                }
                else
                if (20 > elapsedTimeSec)
                {
                    estimationProgressPercent = 2;
                }
                else
                if (40 > elapsedTimeSec)
                {
                    estimationProgressPercent = 3;
                }
                else
                if (60 > elapsedTimeSec)
                {
                    estimationProgressPercent = 4;
                }
                else
                {
                    estimationProgressPercent = 5; // must be always defined!
                    // The final band must equal ESTIMATION_PROGRESS_MAX_PERCENT so that estimation
                    // never reaches into the range used for scan progress.
                    Debug.Assert(ESTIMATION_PROGRESS_MAX_PERCENT == estimationProgressPercent);
                }

                CommUtil.ReportScanProgress(estimationProgressPercent, target);
            }
        }

        /// <summary>
        /// Only increases are sent, so progress never goes backwards when workers finish out of
        /// order; values over 100 are clamped when sent, but the unclamped value is stored.
        /// </summary>
        protected void ReportScanProgress(int percent)
        {
            if (scan && lastReportedProgress < percent)
            {
                CommUtil.ReportScanProgress((UInt32)(percent > 100 ? 100 : percent));
                lastReportedProgress = percent;
            }
        }

        /// <summary>
        /// Best-effort: a null name is ignored and any deletion error is swallowed.
        /// </summary>
        protected void DeleteTemp(string tmpFile)
        {
            try
            {
                if (tmpFile != null)
                {
                    File.Delete(tmpFile);
                }
            }
            catch (Exception)
            {
                // nothing much to do
            }
        }

        /// <summary>
        /// Sends the rule-precheck request and parses only the bytesWritten bytes of the fixed
        /// 2048-byte reply buffer; the request's status goes through CommUtil.HandleNODPROTResult
        /// before parsing.
        /// </summary>
        protected RawPacket SendForRulesPrecheck(RawPacket inRawPacket)
        {
            UInt32 bytesWritten = 0;
            byte[] outBuffer = inRawPacket.Serialize();

            byte[] inBuffer = new byte[2048];
            CommUtil.HandleNODPROTResult(
                Interop.Request(PLUGIN_ID.ESHAREPOINT, CCI.SHAREPOINT_ONDEMAND_RULE_PRECHECK,
                                outBuffer, (UInt32)outBuffer.Length, inBuffer, (UInt32)inBuffer.Length,
                                out bytesWritten
                ));
            RawPacket outRawPacket = new RawPacket(inBuffer, 0, (Int32)bytesWritten);

            return outRawPacket;
        }


        /// <summary>
        /// Recycles a single version by its label rather than the whole file; an unknown label does
        /// nothing, and a failed recycle is logged as DELETE_FAILED, not thrown.
        /// </summary>
        protected static void DeleteInfectedVersion(SPFile file, string infectedFileVersionLabel, string fileDisplayName, RawPacket rawAdditionalData = null)
        {
            // remove only infected file version
            SPFileVersion version = file.Versions.GetVersionFromLabel(infectedFileVersionLabel);
            if (version != null)
            {
                try
                {
                    version.Recycle();
                }
                catch (Exception e)
                {
                    Logger.LogError(REPORT_ERROR_CODE.DELETE_FAILED, fileDisplayName, e, rawAdditionalData);
                }
            }
        }

        /// <summary>
        /// Runs after every scan result: PAUSE blocks this worker in WaitForContinue and STOP
        /// throws, while any other command or none is ignored.
        /// </summary>
        protected void HandleReceivedCommand(RawPacket outRawPacket)
        {
            object command = outRawPacket.GetAttribute(SBC.ONDEMAND_COMMAND);
            if (command != null)
            {
                switch ((ONDEMAND_COMMAND_CODE)Convert.ToInt32(command))
                {
                    case ONDEMAND_COMMAND_CODE.PAUSE:
                        WaitForContinue();
                        break;
                    case ONDEMAND_COMMAND_CODE.STOP:
                        Logger.LogToFile("Scan stop requested...", Logger.Verbosity.info);
                        throw new ScanStopRequestedException();
                }
            }
        }

        /// <summary>
        /// Inverse pair with UnscrambleBuffer: this one XORs and then adds, the other subtracts and
        /// then XORs. Byte arithmetic wraps modulo 256, so each undoes the other in place.
        /// </summary>
        protected void ScrambleBuffer(byte[] buffer)
        {
            for (int i = 0; i < buffer.Length; i++)
            {
                buffer[i] = (byte)((buffer[i] ^ 0xA5) + 0x54);
            }
        }

        protected void UnscrambleBuffer(byte[] buffer)
        {
            for (int i = 0; i < buffer.Length; i++)
            {
                buffer[i] = (byte)((buffer[i] - 0x54) ^ 0xA5);
            }
        }

        /// <summary>
        /// The 260-character buffer matches the Windows MAX_PATH limit the API writes into. The
        /// returned file already exists on disk, so callers must remove it, for example with
        /// DeleteTemp.
        /// </summary>
        protected string GetTempFileName()
        {
            if (tempDirPath != null)
            {
                StringBuilder lpTempFileName = new StringBuilder(260);
                if (GetTempFileName(tempDirPath, "eo_", 0, lpTempFileName) == 0)
                {
                    throw new IOException("Failed to create temporary file, error: " + Marshal.GetLastWin32Error());
                }

                return lpTempFileName.ToString();
            }

            throw new Exception("Temporary directory path not defined.");
        }

        /// <summary>
        /// Prefers the TempFolder value from a machine-wide registry key and creates that directory
        /// if needed; any registry error is swallowed and the system temp path is used instead.
        /// Returns null when neither directory exists or can be created.
        /// </summary>
        protected static string GetTempPath()
        {
            string path = null;
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SHP.PLUGIN_ESHAREPOINT_REG_KEY))
                {
                    if (key != null)
                    {
                        path = key.GetValue("TempFolder") as string;
                        if (path != null && !GuaranteeDirExists(path))
                        {
                            path = null;
                        }
                    }
                }
            }
            catch (Exception) { }

            if (path == null)
            {
                path = Path.GetTempPath();
                if (path != null && !GuaranteeDirExists(path))
                {
                    path = null;
                }
            }

            return path;
        }

        /// <summary>
        /// Returns true when the directory exists or was just created; a null or empty name or a
        /// failed creation gives false.
        /// </summary>
        protected static bool GuaranteeDirExists(string directory)
        {
            if (string.IsNullOrEmpty(directory))
            {
                return false;
            }

            if (!Directory.Exists(directory))
            {
                try
                {
                    Directory.CreateDirectory(directory);
                }
                catch (Exception)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
