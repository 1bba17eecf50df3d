/*
 * Declares three entry points of a native library and converts a sequential struct into the byte
 * array that Request takes as input.
 */
using System.Runtime.InteropServices;

namespace SOLVEREN
{
	class Interop
	{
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

		/// <summary>
		/// The marshalled bytes of a sequential struct, as it is sent in a request.
		/// </summary>
		public static byte[] StructToBytes(object structure)
		{
			byte[] bytes = new byte[Marshal.SizeOf(structure)];
			// The array is pinned so the garbage collector cannot move it while StructureToPtr
			// writes the marshalled layout into it.
			GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
			// false, because the fresh buffer holds no earlier structure whose contents would need
			// freeing.
			Marshal.StructureToPtr(structure, handle.AddrOfPinnedObject(), false);
			handle.Free();
			return bytes;
		}
	}
}
