/*
 * Adapts a COM IStream to System.IO.Stream so .NET code can read, write and seek it. Each call
 * allocates a small unmanaged block for the count or position that the COM method reports, calls
 * the stream, reads the value back and frees the block. Arrays with a nonzero offset go through a
 * temporary array, because the marshaller passes an array from its start. After Dispose the Can
 * properties turn false, and every other member throws ObjectDisposedException through
 * GetComStream.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using STATSTG = System.Runtime.InteropServices.ComTypes.STATSTG;

namespace VALVIVEX.Tools.ComTypes
{
	/// <summary>
	/// A .NET stream over a COM IStream. Reads and writes go straight to the IStream (nothing is
	/// buffered here), so the data are in the COM stream even when this adapter is never flushed
	/// or disposed. Disposing does not release the COM stream, which belongs to the caller.
	/// </summary>
	public class DataStreamFromComStream : Stream
	{
		private const int STREAM_SEEK_SET = 0;
		private const int STREAM_SEEK_CUR = 1;
		private const int STREAM_SEEK_END = 2;
		private const int STATFLAG_NONAME = 1;
		private const int STGC_DEFAULT = 0;

		private IStream _comStream;

		public DataStreamFromComStream(IStream comStream)
		{
			if (comStream == null)
				throw new ArgumentNullException(nameof(comStream));
			_comStream = comStream;
		}

		/// <summary>
		/// All three are true until disposal, whatever the COM stream itself allows. A read-only
		/// stream such as ComReadOnlyStream rejects writes with a COMException.
		/// </summary>
		public override bool CanRead => _comStream != null;

		public override bool CanSeek => _comStream != null;

		public override bool CanWrite => _comStream != null;

		public override long Length
		{
			get
			{
				STATSTG stat;
				// STATFLAG_NONAME tells Stat not to return the stream name, since only the size is
				// used.
				GetComStream().Stat(out stat, STATFLAG_NONAME);
				return stat.cbSize;
			}
		}

		public override long Position
		{
			get { return Seek(0, SeekOrigin.Current); }
			set { Seek(value, SeekOrigin.Begin); }
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			CheckArguments(buffer, offset, count);
			// With offset 0 the caller's buffer is filled directly. Otherwise the bytes land in a
			// temporary array, and only the count actually read is copied into buffer at offset.
			byte[] data = offset == 0 ? buffer : new byte[count];
			int read = 0;
			IntPtr pRead = Marshal.AllocHGlobal(sizeof(int));
			try
			{
				GetComStream().Read(data, count, pRead);
				read = Marshal.ReadInt32(pRead);
			}
			finally
			{
				Marshal.FreeHGlobal(pRead);
			}
			if (data != buffer)
				Buffer.BlockCopy(data, 0, buffer, offset, read);
			return read;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			CheckArguments(buffer, offset, count);
			byte[] data = buffer;
			if (offset != 0)
			{
				data = new byte[count];
				Buffer.BlockCopy(buffer, offset, data, 0, count);
			}
			IntPtr pWritten = Marshal.AllocHGlobal(sizeof(int));
			try
			{
				GetComStream().Write(data, count, pWritten);
				int written = Marshal.ReadInt32(pWritten);
				// A short write is treated as an error rather than a partial result, because
				// Stream.Write cannot return a count.
				if (written != count)
					throw new IOException(string.Format("Only {0} of {1} bytes were written to the stream.", written, count));
			}
			finally
			{
				Marshal.FreeHGlobal(pWritten);
			}
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			int comOrigin = origin == SeekOrigin.Begin ? STREAM_SEEK_SET : origin == SeekOrigin.Current ? STREAM_SEEK_CUR : STREAM_SEEK_END;
			IntPtr pPosition = Marshal.AllocHGlobal(sizeof(long));
			try
			{
				GetComStream().Seek(offset, comOrigin, pPosition);
				return Marshal.ReadInt64(pPosition);
			}
			finally
			{
				Marshal.FreeHGlobal(pPosition);
			}
		}

		public override void SetLength(long value)
		{
			GetComStream().SetSize(value);
		}

		public override void Flush()
		{
			GetComStream().Commit(STGC_DEFAULT);
		}

		protected override void Dispose(bool disposing)
		{
			_comStream = null;
			base.Dispose(disposing);
		}

		private IStream GetComStream()
		{
			if (_comStream == null)
				throw new ObjectDisposedException(GetType().Name);
			return _comStream;
		}

		private static void CheckArguments(byte[] buffer, int offset, int count)
		{
			if (buffer == null)
				throw new ArgumentNullException(nameof(buffer));
			if (offset < 0 || count < 0 || offset + count > buffer.Length)
				throw new ArgumentOutOfRangeException(nameof(count));
		}
	}
}
