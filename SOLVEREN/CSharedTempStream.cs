/*
 * Stream whose bytes are handed to the engine in a named shared-memory section made with
 * MemoryMappedFileHelper. Section layout: bytes 0..3 hold the content length (uint32,
 * little-endian), the content follows from byte 4 up to the end of the section, and what does not
 * fit continues in a temporary file (FileName) from its offset 0. The engine may rewrite length and
 * content while cleaning; Update takes them up again.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace SOLVEREN
{
    internal class CSharedTempStream : Stream
    {
        private const int HEADER_SIZE = 4;
        /// <summary>
        /// Content up to this size stays in memory; the rest goes to the temporary file.
        /// </summary>
        public const int MAX_SECTION_DATA_SIZE = 1024 * 1024;

        private readonly string name = "SHPIO_" + Guid.NewGuid().ToString("N");
        private readonly uint size;
        private IntPtr mapping;
        private IntPtr view;
        private string fileName;
        private FileStream file;
        private long length;
        private long position;

        /// <summary>
        /// The section is made just large enough for contentSize bytes, up to
        /// MAX_SECTION_DATA_SIZE.
        /// </summary>
        public CSharedTempStream(long contentSize)
        {
            size = (uint)(HEADER_SIZE + Math.Max(0, Math.Min(contentSize, MAX_SECTION_DATA_SIZE)));
            mapping = MemoryMappedFileHelper.CreateFileMapping(new IntPtr(-1), null, MemoryProtection.PageReadWrite, 0, size, name);
            if (mapping == IntPtr.Zero)
            {
                throw new StreamException("Shared memory creation failed: " + MemoryMappedFileHelper.GetWin32ErrorMessage(MemoryMappedFileHelper.GetLastError()));
            }
            view = MemoryMappedFileHelper.MapViewOfFile(mapping, MemoryMappedFileHelper.GetWin32FileMapAccess(MemoryProtection.PageReadWrite), 0, 0, size);
            if (view == IntPtr.Zero)
            {
                uint error = MemoryMappedFileHelper.GetLastError();
                MemoryMappedFileHelper.CloseHandle(mapping);
                throw new StreamException("Shared memory mapping failed: " + MemoryMappedFileHelper.GetWin32ErrorMessage(error));
            }
            Marshal.WriteInt32(view, 0);
        }

        public string Name { get { return name; } }
        public uint Size { get { return size; } }
        public string FileName { get { return fileName; } }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return true; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { return length; } }

        public override long Position
        {
            get { return position; }
            set { position = value; }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            position = (origin == SeekOrigin.Begin ? 0 : origin == SeekOrigin.Current ? position : length) + offset;
            return position;
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            int inSection = (int)Math.Max(0, Math.Min(count, size - HEADER_SIZE - position));
            if (inSection > 0)
            {
                Marshal.Copy(buffer, offset, view + HEADER_SIZE + (int)position, inSection);
            }
            if (count > inSection)
            {
                OpenFile(true);
                file.Position = position + inSection - (size - HEADER_SIZE);
                file.Write(buffer, offset + inSection, count - inSection);
            }
            position += count;
            length = Math.Max(length, position);
            Marshal.WriteInt32(view, (int)length);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            count = (int)Math.Max(0, Math.Min(count, length - position));
            int inSection = (int)Math.Max(0, Math.Min(count, size - HEADER_SIZE - position));
            if (inSection > 0)
            {
                Marshal.Copy(view + HEADER_SIZE + (int)position, buffer, offset, inSection);
            }
            if (count > inSection)
            {
                OpenFile(false);
                file.Position = position + inSection - (size - HEADER_SIZE);
                count = inSection + file.Read(buffer, offset + inSection, count - inSection);
            }
            position += count;
            return count;
        }

        public override void Flush()
        {
            MemoryMappedFileHelper.FlushViewOfFile(view, size);
            file?.Flush();
        }

        /// <summary>
        /// Closes the temporary file, so that the engine can open it.
        /// </summary>
        public void CloseFile()
        {
            file?.Dispose();
            file = null;
        }

        /// <summary>
        /// Takes up the length and content again after the engine rewrote them, and rewinds.
        /// </summary>
        public void Update(string fileName)
        {
            CloseFile();
            if (!string.IsNullOrEmpty(fileName))
            {
                this.fileName = fileName;
            }
            length = (uint)Marshal.ReadInt32(view);
            position = 0;
        }

        private void OpenFile(bool create)
        {
            if (file == null)
            {
                if (fileName == null)
                {
                    fileName = Path.GetTempFileName();
                }
                file = new FileStream(fileName, create ? FileMode.OpenOrCreate : FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            }
        }

        protected override void Dispose(bool disposing)
        {
            CloseFile();
            if (fileName != null)
            {
                File.Delete(fileName);
                fileName = null;
            }
            if (view != IntPtr.Zero)
            {
                MemoryMappedFileHelper.UnmapViewOfFile(view);
                view = IntPtr.Zero;
            }
            if (mapping != IntPtr.Zero)
            {
                MemoryMappedFileHelper.CloseHandle(mapping);
                mapping = IntPtr.Zero;
            }
            base.Dispose(disposing);
        }
    }
}
