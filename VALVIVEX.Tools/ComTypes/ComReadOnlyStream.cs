/*
 * Serves a fixed byte array to COM callers through IStream. Reads and seeks move one private
 * position over the array. Calls that would change the data or lock a region are refused with a
 * COMException, whose HRESULT becomes the error code the COM caller sees. Commit and Revert
 * succeed without doing anything, and Clone gives a second stream over the same array with its own
 * position.
 */
using System;
using System.Runtime.InteropServices;
using STATSTG = System.Runtime.InteropServices.ComTypes.STATSTG;

namespace VALVIVEX.Tools.ComTypes
{
	/// <summary>
	/// A read-only, seekable COM IStream over a byte array, handed to COM clients.
	/// </summary>
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.None)]
	public class ComReadOnlyStream : IStream
	{
		private const int STG_E_ACCESSDENIED = unchecked((int)0x80030005);
		private const int STG_E_INVALIDFUNCTION = unchecked((int)0x80030001);
		private const int STGTY_STREAM = 2;

		private readonly byte[] _data;
		private long _position;

		public ComReadOnlyStream(byte[] data)
		{
			if (data == null)
				throw new ArgumentNullException(nameof(data));
			_data = data;
		}

		public void Read(byte[] pv, int cb, IntPtr pcbRead)
		{
			// Takes the bytes left after the position, capped at cb and clamped at zero because
			// Seek may move past the end. For example, 10 bytes, position 8 and cb 5 give a count
			// of 2 and leave the position at 10.
			int count = (int)Math.Max(0, Math.Min(cb, _data.Length - _position));
			if (count > 0)
				Buffer.BlockCopy(_data, (int)_position, pv, 0, count);
			_position += count;
			if (pcbRead != IntPtr.Zero)
				Marshal.WriteInt32(pcbRead, count);
		}

		public void Write(byte[] pv, int cb, IntPtr pcbWritten)
		{
			throw new COMException("The stream is read-only.", STG_E_ACCESSDENIED);
		}

		public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
		{
			long origin;
			switch (dwOrigin)
			{
				case 0: origin = 0; break;
				case 1: origin = _position; break;
				case 2: origin = _data.Length; break;
				default: throw new COMException("Invalid seek origin.", STG_E_INVALIDFUNCTION);
			}
			// Only a negative result is refused. Seeking past the end is allowed, and later reads
			// then return zero bytes. For example, origin 2 with dlibMove -3 on 10 bytes gives
			// position 7.
			if (origin + dlibMove < 0)
				throw new COMException("Seek before the beginning of the stream.", STG_E_INVALIDFUNCTION);
			_position = origin + dlibMove;
			if (plibNewPosition != IntPtr.Zero)
				Marshal.WriteInt64(plibNewPosition, _position);
		}

		public void SetSize(long libNewSize)
		{
			throw new COMException("The stream is read-only.", STG_E_ACCESSDENIED);
		}

		public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
		{
			int count = (int)Math.Max(0, Math.Min(cb, _data.Length - _position));
			byte[] chunk = new byte[count];
			Buffer.BlockCopy(_data, (int)_position, chunk, 0, count);
			pstm.Write(chunk, count, IntPtr.Zero);
			_position += count;
			if (pcbRead != IntPtr.Zero)
				Marshal.WriteInt64(pcbRead, count);
			if (pcbWritten != IntPtr.Zero)
				Marshal.WriteInt64(pcbWritten, count);
		}

		public void Commit(int grfCommitFlags)
		{
		}

		public void Revert()
		{
		}

		public void LockRegion(long libOffset, long cb, int dwLockType)
		{
			throw new COMException("Locking is not supported.", STG_E_INVALIDFUNCTION);
		}

		public void UnlockRegion(long libOffset, long cb, int dwLockType)
		{
			throw new COMException("Locking is not supported.", STG_E_INVALIDFUNCTION);
		}

		public void Stat(out STATSTG pstatstg, int grfStatFlag)
		{
			pstatstg = new STATSTG { type = STGTY_STREAM, cbSize = _data.Length };
		}

		public void Clone(out IStream ppstm)
		{
			// The array is shared, not copied. The clone only starts at the same position, and the
			// two positions then move independently.
			ppstm = new ComReadOnlyStream(_data) { _position = _position };
		}
	}
}
