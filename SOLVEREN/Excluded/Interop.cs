using System.Runtime.InteropServices;

namespace SOLVEREN
{
    // Interop for communication with kernel
    // Interop pro komunikaci s Ekrn
    internal class Interop
    {
        /// <summary>
        /// Returns 0 on success; the non-zero codes are interpreted by
        /// CommUtil.HandleNODPROTResult.
        /// </summary>
        [DllImport(@"ekrnInterop.dll")]
        public static extern uint Request(
		      uint nPluginID,
		      uint nControlCode,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U1)]
		      byte[] pInBuffer,
            uint nInSize,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U1)]
		      byte[] pOutBuffer,
            uint nOutSize,
            out uint pnTransferred
        );

        /// <summary>
        /// The native side exports Init and Shutdown, presumably to be paired around Request calls.
        /// </summary>
        [DllImport(@"ekrnInterop.dll")]
        public static extern uint Init();

        [DllImport(@"ekrnInterop.dll")]
        public static extern void Shutdown();

    }
}
