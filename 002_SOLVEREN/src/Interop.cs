using System.Runtime.InteropServices;

namespace SOLVEREN
{
	class Interop
	{
		/// <summary>
		/// Native entry point into the engine. The output buffer is sized by the caller, and the
		/// byte count actually written comes back in pnTransferred.
		/// </summary>
		[DllImport("ekrnInterop.dll")]
		public static extern uint Request(
			uint nPluginID,
			uint nControlCode,
			[MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U1)]  /*IN*/ byte[] pInBuffer,
			uint nInSize,
			[MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U1)]    /*OUT*/ byte[] pOutBuffer,
			uint nOutSize,
			out uint pnTransferred);

		[DllImport("ekrnInterop.dll")]
		public static extern uint Init();

		[DllImport("ekrnInterop.dll")]
		public static extern void Shutdown();
	}
}
