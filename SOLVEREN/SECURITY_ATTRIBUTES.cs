using System;
using System.Runtime.InteropServices;

namespace SOLVEREN
{
    /// <summary>
    /// Win32 SECURITY_ATTRIBUTES. A class, so that it is passed as a pointer and null passes no
    /// attributes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    class SECURITY_ATTRIBUTES
    {
        public int nLength;
        public IntPtr lpSecurityDescriptor;
        public int bInheritHandle;
    }
}
