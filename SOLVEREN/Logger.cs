using System;
using System.IO;
using System.Text;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace SOLVEREN
{
    internal class Logger
    {
        public enum Verbosity: int
        {
            debug = 0, // maximum verbosity
            info = 1
        }

        [DllImport("kernel32.dll")]
        static extern IntPtr GetConsoleWindow();

        /// <summary>
        /// Per thread: each thread has its own indentation, and the initializer applies only to the
        /// first thread.
        /// </summary>
        [ThreadStatic]
        private static int _indentation = 0;
        private static bool writeToConsole = false; // should output also go to stdout for debugging / troubleshooting purposes?
        private static bool reportToKernel = true; // report errors to kernel? (should be true for any instance that can reasonably report)
        public static bool WriteToConsole
        {
            get { return writeToConsole; }
            set { writeToConsole = value; }
        }
        public static bool ReportToKernel
        {
            get { return reportToKernel; }
            set { reportToKernel = value; }
        }

        static Logger()
        {
            // Console output is on by default only when the process has a console window.
            writeToConsole = (GetConsoleWindow() != IntPtr.Zero);
        }
        static string logFileName = null;
        static int currentDay = -1;
        /// <summary>
        /// Messages below this level are dropped; the default info level hides debug lines.
        /// </summary>
        public static Verbosity maxVerbosity = Verbosity.info;

        // synchronize file access between threads:
        static object _lock = new object();

        public static void LogErrorLocally(REPORT_ERROR_CODE errorCode, string objectName, Exception exception)
        {
            string errCodeName = Enum.GetName(typeof(REPORT_ERROR_CODE), errorCode);

            if (objectName != null)
            {
                // With an exception, the error code name is not written; only the object and the
                // exception chain are.
                if (exception == null)
                {
                    LogTo("ERROR: " + errCodeName + ", Object: " + objectName, true);
                } else
                {
                    LogTo("Object: " + objectName, true);
                }
            }
            if (exception != null)
            {
                // Not written to the file here, because the full exception text follows through
                // LogToFile.
                LogTo("ERROR: " + ConcatInnerMessages(exception), false);
                LogToFile(exception);
            }
        }

        // log error to console (if it exists), Console.Error stream, and log file with specific error code
        private static void LogTo(string msg, bool file = true)
        {
            if (writeToConsole)
            {
                Console.Error.WriteLine(msg);
            }
            if (file)
                LogToFile(msg);
        }

        // log error to console (if it exists), Console.Error stream, log file with specific error code, and report to kernel
        public static void LogError(REPORT_ERROR_CODE errorCode, string objectName, Exception exception = null, RawPacket rawAdditionalData = null)
        {
            LogErrorLocally(errorCode, objectName, exception);
            
            if( reportToKernel)
            {
                try
                {
                    // Passes true so a failed report throws and is caught below instead of being
                    // lost silently.
                    CommUtil.ReportError(errorCode, objectName, true, rawAdditionalData);
                }
                catch (Exception e)
                {
                    // The comm failure goes only to the file, so logging never throws to the
                    // caller.
                    LogToFile(e);
                }
            }
        }

        // log error (with generic error code) to console (if it exists) and log file, and report to kernel
        public static void LogInternalError(string message)
        {
            if (writeToConsole)
            {
                Console.Error.WriteLine("ERROR: " + message);
            }
            LogToFile(message);
            if (reportToKernel)
            {
                try
                {                
                    CommUtil.ReportError(REPORT_ERROR_CODE.INTERNAL_ERROR, message, true, null);
                }
                catch (Exception)
                {
                    // cannot do more than logging to file in worst case
                }
            }
        }
        
        // log exception to a log file
        public static void LogToFile(Exception e)
        {
            LogToFile(e == null ? "Null exception object" : e.ToString());
        }

        private static string ConcatInnerMessages(Exception exception)
        {
            if (exception == null)
                return "Null exception object";

            string resultMessage = exception.Message == null ? "<empty msg>" : exception.Message;
            while (exception.InnerException != null)
            {
                exception = exception.InnerException;
                resultMessage += " ---> " + exception.Message;
            }

            return resultMessage;
        }

        private static string GetLogFileName()
        {
            DateTime now = DateTime.Now;
            // Runs outside _lock, so two threads can rebuild the name at the same time; both get
            // the same result for the same day.
            if (logFileName == null || currentDay != now.Day) // no filename or day change
            {
                // resolve logs folder
                string logsFolder = null;
                using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(SHP.PRODUCT_INFO_REG_KEY))
                {
                    if (subKey != null)
                    {
                        String appDataDir = subKey.GetValue("AppDataDir") as String;
                        if (appDataDir != null)
                        {
                            logsFolder = Path.Combine(appDataDir, "Diagnostics\\SharePoint");
                        }
                    }
                }
                if (logsFolder == null) // fallback to temp dir
                {
                    logsFolder = Path.GetTempPath();
                }
                // Creates the folder if needed; an exception here is caught in LogToFile and the
                // message is lost.
                Directory.CreateDirectory(logsFolder);

                logFileName = Path.Combine(logsFolder, String.Format("SHPIO_{0:yyyyMMdd}.log", now));
                currentDay = now.Day;
            }
            return logFileName;
        }

        static string VerbosityToLabel(Verbosity verbosity)
        {
            switch (verbosity) {
                case Verbosity.debug: return "D";
                case Verbosity.info: return "I";
                default: return "?";
            }
        }

        public static void LogToFile(string msg, Verbosity verbosity = Verbosity.info)
        {
            // Debug (0) is below info (1), so debug lines are written only when maxVerbosity is
            // debug.
            if (verbosity < maxVerbosity)
                return;

            try
            {
                string filename = GetLogFileName();
                lock (_lock)
                {
                    // FileShare.ReadWrite lets other processes read or append to the same daily
                    // log while this one writes.
                    using (FileStream stream = new FileStream(filename, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    {
                        using (StreamWriter writer = new StreamWriter(stream, Encoding.Default))
                        {
                            writer.WriteLine(String.Format("[{0}] {1} ({2}:{3}): {4}{5}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                                    VerbosityToLabel(verbosity), System.Diagnostics.Process.GetCurrentProcess().Id, System.Threading.Thread.CurrentThread.ManagedThreadId, new string(' ', _indentation), msg));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (writeToConsole)
                {
                    Console.Error.WriteLine("Error writing to log file: " + e.Message);
                }
            }
        }

        public static void LogDbgToFile(string msg)
        {
            LogToFile(msg, Verbosity.debug);
        }

        /// <summary>
        /// Negative amounts unindent; the level is clamped at zero.
        /// </summary>
        public static void ShiftIndentation(int amount = 1)
        {
            _indentation += amount;
            if (_indentation < 0)
                _indentation = 0;
        }

        public static void SetIndentation(int indentation)
        {
            _indentation = indentation;
        }
    }
}
