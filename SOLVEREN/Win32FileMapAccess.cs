using System;

namespace SOLVEREN
{
    /// <summary>
    /// CreateFileMapping dwMaximumSizeLow/High| CreateFileMapping flProtect -> OpenFileMapping dwDesiredAccess
    /// PAGE_READWRITE                         | FILE_MAP_WRITE | FILE_MAP_READ
    /// </summary>
    [Flags]
    enum Win32FileMapAccess : uint
    {
        /// <summary>
        /// OpenFileMapping FILE_MAP_COPY - "A copy-on-write view of the file is mapped"
        /// </summary>
        FILE_MAP_COPY = 0x1,
        /// <summary>
        /// OpenFileMapping FILE_MAP_WRITE - "A read-write view of the file is mapped".
        /// </summary>
        FILE_MAP_WRITE = 0x2,
        /// <summary>
        /// OpenFileMapping FILE_MAP_READ - "A read-only view of the file is mapped".
        /// </summary>
        FILE_MAP_READ = 0x4,
        /// <summary>
        /// OpenFileMapping FILE_MAP_ALL_ACCESS - "A read/write view of the file is mapped."
        /// </summary>
        FILE_MAP_ALL_ACCESS = 0xF001F,
    }
}
