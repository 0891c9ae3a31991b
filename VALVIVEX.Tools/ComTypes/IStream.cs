/*
 * Declares the standard COM IStream under its IID so that managed code can call COM streams and
 * expose its own. Methods map to vtable slots in declaration order, which must match objidl.h.
 */
using System;
using System.Runtime.InteropServices;
using STATSTG = System.Runtime.InteropServices.ComTypes.STATSTG;

namespace VALVIVEX.Tools.ComTypes
{
	/// <summary>
	/// The COM IStream interface (objidl.h), as COM clients pass their streams.
	/// </summary>
	[ComImport]
	[ComVisible(true)]
	[Guid("0000000c-0000-0000-C000-000000000046")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IStream
	{
		/// <summary>
		/// SizeParamIndex = 1 makes cb the array length. The IntPtr counters may be IntPtr.Zero
		/// when the caller does not want the value.
		/// </summary>
		void Read([Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] pv, int cb, IntPtr pcbRead);
		void Write([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] pv, int cb, IntPtr pcbWritten);
		void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition);
		void SetSize(long libNewSize);
		void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten);
		void Commit(int grfCommitFlags);
		void Revert();
		void LockRegion(long libOffset, long cb, int dwLockType);
		void UnlockRegion(long libOffset, long cb, int dwLockType);
		void Stat(out STATSTG pstatstg, int grfStatFlag);
		void Clone(out IStream ppstm);
	}
}
