using System.Runtime.InteropServices;

namespace SOLVEREN
{
    /// <summary>
    /// SharePoint antivirus settings as the engine exchanges them: seven DWORDs in this order, read
    /// back from the engine's bytes with PtrToStructure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct SHAREPOINT_AVE_CONFIG
    {
        public uint m_dwAVAllowDownload;
        public uint m_dwAVCleaningEnabled;
        public uint m_dwAVDownloadScanEnabled;
        public uint m_dwAVNumberOfThreads;
        public uint m_dwAVTimeout;              // seconds
        public uint m_dwAVUploadScanEnabled;
        public uint m_dwSearchCrawlScanEnabled;

        public byte[] ToBytes()
        {
            return Interop.StructToBytes(this);
        }
    }
}
