/*
 * Forwards every Stream member it overrides to a wrapped stream, so a derived class can change a
 * few members and inherit pass-through for the rest. Whether Dispose also disposes the wrapped
 * stream is fixed at construction.
 */
using System;
using System.IO;

namespace VALVIVEX.Tools.Helpers
{
	/// <summary>
	/// A stream that passes every call to the wrapped stream. Derived classes override the members
	/// they change. The wrapped stream is closed with this one only when asked to.
	/// </summary>
	public class StreamWrapper : Stream
	{
		/// <summary>
		/// Set once in the constructor. When false, the wrapped stream stays open for its owner
		/// after this wrapper is disposed.
		/// </summary>
		private readonly bool _closeUnderlyingStream;

		public StreamWrapper(Stream originalStream, bool closeUnderlyingStream)
		{
			if (originalStream == null)
				throw new ArgumentNullException(nameof(originalStream));
			OriginalStream = originalStream;
			_closeUnderlyingStream = closeUnderlyingStream;
		}

		protected Stream OriginalStream { get; private set; }

		public override bool CanRead => OriginalStream.CanRead;

		public override bool CanSeek => OriginalStream.CanSeek;

		public override bool CanWrite => OriginalStream.CanWrite;

		public override bool CanTimeout => OriginalStream.CanTimeout;

		public override long Length => OriginalStream.Length;

		public override long Position
		{
			get { return OriginalStream.Position; }
			set { OriginalStream.Position = value; }
		}

		public override int ReadTimeout
		{
			get { return OriginalStream.ReadTimeout; }
			set { OriginalStream.ReadTimeout = value; }
		}

		public override int WriteTimeout
		{
			get { return OriginalStream.WriteTimeout; }
			set { OriginalStream.WriteTimeout = value; }
		}

		public override int Read(byte[] buffer, int offset, int count) => OriginalStream.Read(buffer, offset, count);

		/// <summary>
		/// ReadByte and WriteByte go straight to the wrapped stream, not through Read and Write. A
		/// derived class that changes Read or Write must override these too, or single-byte calls
		/// will bypass its change.
		/// </summary>
		public override int ReadByte() => OriginalStream.ReadByte();

		public override void Write(byte[] buffer, int offset, int count) => OriginalStream.Write(buffer, offset, count);

		public override void WriteByte(byte value) => OriginalStream.WriteByte(value);

		public override long Seek(long offset, SeekOrigin origin) => OriginalStream.Seek(offset, origin);

		public override void SetLength(long value) => OriginalStream.SetLength(value);

		public override void Flush() => OriginalStream.Flush();

		protected override void Dispose(bool disposing)
		{
			// Only an explicit Dispose touches the wrapped stream. The finalizer path leaves it
			// alone.
			if (disposing && _closeUnderlyingStream)
				OriginalStream.Dispose();
			base.Dispose(disposing);
		}
	}
}
