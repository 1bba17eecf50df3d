/*
 * An exception naming a file that failed to scan, with a report error code and the underlying
 * cause. The message quotes the name: for a.txt it reads Error scanning file: "a.txt".
 */
using System;

namespace SOLVEREN
{
    internal class FileScanException : Exception
    {
        string fileName;
        REPORT_ERROR_CODE errCode;


        public FileScanException(REPORT_ERROR_CODE errCode, string file, Exception innerException) : base("Error scanning file: \"" + file + "\"", innerException)
        {
            this.errCode = errCode;
            this.fileName = file;  
        }

        public REPORT_ERROR_CODE ReportErrorCode { get { return errCode; } }
        public string FileName { get { return fileName; } }
    }
}
