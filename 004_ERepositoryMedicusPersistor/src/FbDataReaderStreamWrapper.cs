/*
 * Exposes, as a forward-only read-only Stream, a data reader whose rows each carry one chunk of
 * bytes in a DATA column. Each chunk is handed out in order until the reader has no more rows. At
 * that point the reader is closed and onFinish runs once. Disposing the stream runs onDispose,
 * which lets the creator tie cleanup of the reader, command and transaction to the stream's
 * lifetime.
 */
using FirebirdSql.Data.FirebirdClient;
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace ERepositoryMedicusPersistor
{
	public partial class Persistor
	{
		private class FbDataReaderStreamWrapper : Stream
		{
			private FbDataReader _reader;

			/// <summary>
			/// A negative value means the total size is unknown.
			/// </summary>
			private long _length;

			private Action _onFinish;

			private Action _onDispose;

			private long _position;

			private byte[] _buffer;

			private int _bufferPosition;

			private bool _finished;

			private bool _disposed;

			public override bool CanRead => true;

			public override bool CanSeek => false;

			public override bool CanWrite => false;

			public override long Length
			{
				get
				{
					// Length throws NotSupportedException when the size is unknown (negative).
					if (_length < 0)
					{
						throw new NotSupportedException();
					}
					return _length;
				}
			}

			public override long Position
			{
				get
				{
					return _position;
				}
				set
				{
					throw new NotSupportedException();
				}
			}

			public FbDataReaderStreamWrapper(FbDataReader reader, long length, Action onFinish, Action onDispose)
			{
				if (reader == null)
				{
					throw new ArgumentNullException("reader");
				}
				_reader = reader;
				_length = length;
				_onFinish = onFinish;
				_onDispose = onDispose;
			}

			/// <summary>
			/// onDispose runs on every Dispose call; this class sets no guard against repeated
			/// calls.
			/// </summary>
			protected override void Dispose(bool disposing)
			{
				base.Dispose(disposing);
				_disposed = true;
				_onDispose?.Invoke();
			}

			public override void Flush()
			{
			}

			public override int Read(byte[] buffer, int offset, int count)
			{
				if (buffer == null)
				{
					throw new ArgumentNullException("buffer");
				}
				if (offset < 0)
				{
					throw new ArgumentOutOfRangeException("offset", offset, "offset must be >= 0");
				}
				if (count < 0)
				{
					throw new ArgumentOutOfRangeException("count", count, "count must be >= 0");
				}
				// The checked context makes offset + count throw OverflowException near
				// int.MaxValue instead of wrapping to a negative sum that would pass the bound
				// check.
				checked
				{
					if (offset + count > buffer.Length)
					{
						throw new ArgumentException($"The sum of offset '{offset}' and count '{count}' is larger than the buffer length '{buffer.Length}'.");
					}
					if (_disposed)
					{
						throw new ObjectDisposedException(GetType().Name);
					}
					// After the end is reached every further Read returns 0 without touching the
					// reader again.
					if (_finished)
					{
						count = 0;
					}
					// The next row is fetched only when the previous chunk is fully consumed. When
					// no rows remain, _finished prevents onFinish from running a second time.
					if (count > 0 && _buffer == null)
					{
						if (_reader.Read())
						{
							_buffer = (byte[])_reader["DATA"];
							_bufferPosition = 0;
						}
						else
						{
							_finished = true;
							_reader.Close();
							_onFinish?.Invoke();
							count = 0;
						}
					}
					if (count > 0)
					{
						// One call never spans two chunks, so it can return fewer bytes than asked
						// before the end. With a 100-byte chunk and count 64, it returns 64 and
						// then 36, and only then fetches the next row.
						count = Math.Min(count, _buffer.Length - _bufferPosition);
						Array.Copy(_buffer, _bufferPosition, buffer, offset, count);
						_bufferPosition += count;
						if (_bufferPosition >= _buffer.Length)
						{
							_buffer = null;
						}
					}
					_position += count;
					return count;
				}
			}

			public override long Seek(long offset, SeekOrigin origin)
			{
				throw new NotSupportedException();
			}

			public override void SetLength(long value)
			{
				throw new NotSupportedException();
			}

			public override void Write(byte[] buffer, int offset, int count)
			{
				throw new NotSupportedException();
			}
		}
	}
}
