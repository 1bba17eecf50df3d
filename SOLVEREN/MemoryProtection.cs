/*
 * Page protection and section attribute flags as uint, combinable with bitwise OR.
 */
using System;

namespace SOLVEREN
{
    /// <summary>
    /// Page protection and section attributes
    /// </summary>
    [Flags]
    public enum MemoryProtection : uint
    {
        PageNoAccess = 0x00000001,
        PageReadOnly = 0x00000002,
        PageReadWrite = 0x00000004,
        PageWriteCopy = 0x00000008,
        /// <summary>
        /// Section attributes sit in high bits, clear of the page values.
        /// </summary>
        SecImage = 0x01000000,
        SecReserve = 0x04000000,
        SecCommit = 0x08000000,
        SecNoCache = 0x10000000,
    }
}
