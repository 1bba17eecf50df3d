/*
 * Declares native Windows calls for creating, opening, mapping, flushing and unmapping named
 * shared memory, plus closing handles and reading error codes, and adds two static helpers.
 * Callers get a handle from CreateFileMapping or OpenFileMapping, get an address from
 * MapViewOfFile, and then release them with UnmapViewOfFile and CloseHandle. GetWin32FileMapAccess
 * picks the view access that matches the protection used when the mapping was created.
 * GetWin32ErrorMessage turns an error code into system text. The private constructor means the
 * class is never instantiated and only serves as a holder for static members.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;

using Microsoft.Win32.SafeHandles;
using System.Xml.Serialization;

namespace SOLVEREN
{
	/// <summary>
	/// This class provides the methods use to call Win32 API methods
	/// </summary>
	internal class MemoryMappedFileHelper
	{
		#region Const Field
		/// <summary>
		/// FormatMessage FORMAT_MESSAGE_FROM_SYSTEM.
		/// </summary>
		private const uint FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;
		#endregion

		#region DLLImport-Externs
		/// <summary>
		/// Creates or opens a named or unnamed file mapping object for a specified file.
		/// </summary>
		/// <param name="hFile">A handle to the file from which to create a file mapping object. </param>
		/// <param name="lpAttributes">A pointer to security data. </param>
		/// <param name="flProtect">Specifies the page protection of the file mapping object.
		/// All mapped views of the object must be compatible with this protection.</param>
		/// <param name="dwMaximumSizeHigh">The high-order DWORD of the maximum size of the file mapping object.</param>
		/// <param name="dwMaximumSizeLow">The low-order DWORD of the maximum size of the file mapping object.</param>
		/// <param name="lpName">The name of the file mapping object.</param>
		[DllImport("kernel32", EntryPoint = "CreateFileMapping", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern IntPtr CreateFileMapping(IntPtr hFile,
				SECURITY_ATTRIBUTES lpAttributes,
				MemoryProtection flProtect,
				uint dwMaximumSizeHigh,
				uint dwMaximumSizeLow,
				string lpName);

		/// <summary>
		/// Opens a named file mapping object.
		/// </summary>
		/// <param name="dwDesiredAccess">The access to the file mapping object.</param>
		/// <param name="isInheritHandle">If this parameter is TRUE,
		/// a process can inherit the handle; otherwise, the handle cannot be inherited.</param>
		/// <param name="lpName">The name of the file mapping object to be opened.
		/// If there is an open handle to a file mapping object by this name
		/// and the security descriptor on the mapping object does not conflict with the
		/// desiredAccess parameter, the open operation succeeds. The file mapping object can
		/// be a file created by the CreateFile function with the FILE_FLAG_OVERLAPPED flag. </param>
		/// <returns>If the function succeeds, the return value is an open handle to the specified file mapping object. </returns>
		[DllImport("kernel32", EntryPoint = "OpenFileMapping")]
		public static extern IntPtr OpenFileMapping(Win32FileMapAccess dwDesiredAccess,
			bool isInheritHandle,
			string lpName);

		/// <summary>
		/// Maps a view of a file mapping into the address space of a calling process.
		/// </summary>
		/// <param name="hFileMappingObject">A handle to a file mapping object.</param>
		/// <param name="dwDesiredAccess">The type of access to a file mapping object.</param>
		/// <param name="dwFileOffsetHigh">A high-order DWORD of the file offset where the view begins.</param>
		/// <param name="dwFileOffsetLow">A low-order DWORD of the file offset where the view is to begin.</param>
		/// <param name="dwNumberOfBytesToMap">The number of bytes of a file mapping to map to the view.
		/// The MSDN document says: All bytes must be within the maximum size specified by CreateFileMapping.</param>
		/// <returns>If the function succeeds, the return value is the starting address of the mapped view.</returns>
		[DllImport("kernel32", EntryPoint = "MapViewOfFile")]
		public static extern IntPtr MapViewOfFile(IntPtr hFileMappingObject,
			Win32FileMapAccess dwDesiredAccess,
			uint dwFileOffsetHigh,
			uint dwFileOffsetLow,
			uint dwNumberOfBytesToMap);

		/// <summary>
		/// Writes to the disk a byte range within a mapped view of a file.
		/// </summary>
		/// <param name="lpBaseAddress">A pointer to the base address of the byte range to be flushed to the disk representation of the mapped file.</param>
		/// <param name="dwNumberOfBytesToFlush">The number of bytes to flush.</param>
		/// <returns>If the function succeeds, the return value is nonzero.</returns>
		[DllImport("kernel32", EntryPoint = "FlushViewOfFile")]
		public static extern bool FlushViewOfFile(IntPtr lpBaseAddress, uint dwNumberOfBytesToFlush);

		/// <summary>
		/// Unmaps a mapped view of a file from the calling process's address space.
		/// </summary>
		/// <param name="lpBaseAddress">A pointer to the base address of the mapped view of a file
		/// that is to be unmapped. This parameter must be identical to the value returned by a
		/// previous call to the MapViewOfFile or MapViewOfFileEx function.</param>
		/// <returns>If the function succeeds, the return value is nonzero.</returns>
		[DllImport("kernel32", EntryPoint = "UnmapViewOfFile")]
		public static extern bool UnmapViewOfFile(IntPtr lpBaseAddress);

		/// <summary>
		/// Returns the calling thread's last Win32 error code as it stands at the moment of this
		/// call; the imports marked SetLastError=true also save their code for
		/// Marshal.GetLastWin32Error.
		/// </summary>
		[DllImport("kernel32", EntryPoint = "GetLastError")]
		public static extern uint GetLastError();


		/// <summary>
		/// Releases a handle from CreateFileMapping or OpenFileMapping; under Win32 rules the
		/// mapping object lives on until all its views are unmapped as well as all its handles
		/// closed.
		/// </summary>
		[DllImport("kernel32", EntryPoint = "CloseHandle", SetLastError = true)]
		public static extern bool CloseHandle(IntPtr hFile);
		#endregion

		#region FormatMessage
		/// <summary>
		/// Declared without a CharSet, so the ANSI entry point is bound and the StringBuilder
		/// buffer is marshaled as ANSI text; it returns the number of ANSI bytes written, or zero
		/// on failure.
		/// </summary>
		[DllImport("kernel32", EntryPoint = "FormatMessage")]
		public static extern uint FormatMessage(uint dwFlags, IntPtr lpSource,
			uint dwMessageId, uint dwLanguageId, StringBuilder lpBuffer,
			uint nSize, IntPtr Arguments);
		#endregion
		

		#region Private Constructor
		/// <summary>
		/// Constructor.
		/// </summary>
		private MemoryMappedFileHelper() { }
		#endregion

		
		#region Get Win32FileMapAccess and ErrorMessage
		/// <summary>
		/// According to the MemoryProtection.PageReadWrite, reserve
		/// and commit pages with read write access;
		/// According to the Win32FileMapAccess.FILE_MAP_READ, reserve
		/// and commit pages with read only access.
		/// </summary>
		/// <param name="protection">A signal of the protection.</param>
		/// <returns>The corresponding Win32 Map Access.</returns>
		public static Win32FileMapAccess GetWin32FileMapAccess(MemoryProtection protection)
		{
			// This is the default for every protection not listed below, including PageReadWrite,
			// so such views get full access.
			Win32FileMapAccess access = Win32FileMapAccess.FILE_MAP_ALL_ACCESS;
			switch (protection)
			{
				case MemoryProtection.PageReadOnly:
					access = Win32FileMapAccess.FILE_MAP_READ;
					break;
				// A copy-on-write mapping takes only a copy-on-write view.
				case MemoryProtection.PageWriteCopy:
					access = Win32FileMapAccess.FILE_MAP_COPY;
					break;
			}

			return access;
		}

		/// <summary>
		/// Converts a Win32 error code, such as one read from GetLastError, into the system's
		/// message text.
		/// </summary>
		public static string GetWin32ErrorMessage(uint error)
		{
			// The capacity matches the nSize passed to FormatMessage, so the system cannot write
			// more characters than the buffer holds.
			StringBuilder message = new StringBuilder(1024);
			// Language ID 0 lets the system choose the message language, and no insert arguments
			// are passed.
			FormatMessage(FORMAT_MESSAGE_FROM_SYSTEM, IntPtr.Zero, error, 0, message, 1024, IntPtr.Zero);

			// FormatMessage's count is in ANSI bytes, which can outnumber the decoded characters,
			// so the text is taken up to its terminator: an unknown code gives an empty string,
			// and a found message keeps any trailing line break from the system text.
			return message.ToString();
		}
		#endregion
	}
}
