using System;
using System.IO;

namespace SOLVEREN
{
    /// <summary>
    /// The content of one file or version on its way to the engine, in a CSharedTempStream, with
    /// the figures the scan request carries. TempFileName is the scrambled copy used instead when
    /// shared memory is off; it is deleted with the rest on Dispose.
    /// </summary>
    internal class ScanData : IDisposable
    {
        private CSharedTempStream sharedMemStream;

        public string ShMemName;
        public uint ShMemSize;
        public uint ShMemDataSize;
        public string ShMemFileName;
        public string TempFileName;

        /// <summary>
        /// Makes an empty stream for size bytes of content; the caller writes the content, closes
        /// the file and calls ReloadInfo.
        /// </summary>
        public ScanData(long size)
        {
            sharedMemStream = new CSharedTempStream(size);
            ReloadInfo();
        }

        /// <summary>
        /// Copies the whole content of the stream, ready to be sent.
        /// </summary>
        public ScanData(Stream content) : this(content.Length)
        {
            try
            {
                content.CopyTo(sharedMemStream);
            }
            catch (Exception)
            {
                // The caller gets no object to dispose, and the section would outlive the process.
                Dispose();
                throw;
            }
            sharedMemStream.CloseFile();
            ReloadInfo();
        }

        public CSharedTempStream GetSharedMemStream()
        {
            return sharedMemStream;
        }

        public void ReloadInfo()
        {
            ShMemName = sharedMemStream.Name;
            ShMemSize = sharedMemStream.Size;
            ShMemDataSize = (uint)sharedMemStream.Length;
            ShMemFileName = sharedMemStream.FileName;
        }

        /// <summary>
        /// Writes the whole content, as the engine may have changed it, into stream.
        /// </summary>
        public void SaveModifiedMemoryToStream(Stream stream)
        {
            sharedMemStream.Position = 0;
            sharedMemStream.CopyTo(stream);
        }

        public void Dispose()
        {
            sharedMemStream.Dispose();
            if (TempFileName != null)
            {
                File.Delete(TempFileName);
            }
        }
    }
}
