using System;
using System.Runtime.InteropServices;

namespace SOLVEREN
{
    /// <summary>
    /// User counts sent to the engine: the farm id, then the AD users and all other users.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct SHAREPOINT_USER_COUNT
    {
        public Guid m_sSPFarmId;
        public uint m_dwADUsers;
        public uint m_dwOtherUsers;

        public byte[] ToBytes()
        {
            return Interop.StructToBytes(this);
        }
    }
}
