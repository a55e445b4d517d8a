/*
 * Acts as a blocking in-memory pipe: each Write copies its bytes into a new chunk and adds one
 * semaphore count. A read with no partly used chunk takes one count, dequeues the next chunk and
 * hands it out over as many reads as the caller's buffer needs. Dispose adds one extra count, so
 * readers drain what is queued and then get 0. _current and _currentOffset are used outside the
 * lock, so reads must not overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace WebsocketConnection
{
    /// <summary>
    /// A first-in first-out byte stream: Write queues a copy of the bytes, and a read waits until
    /// bytes are queued. After Dispose, reads return what is left, then 0.
    /// </summary>
    class QueueStream : Stream
    {
        private readonly Queue<byte[]> _chunks = new Queue<byte[]>();
        private byte[] _current;
        private int _currentOffset;
        private readonly SemaphoreSlim _available = new SemaphoreSlim(0);
        private bool _disposed;

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(QueueStream));
            // Skipping empty writes matters: an empty chunk would make a read return 0, which
            // callers take as end of stream.
            if (count == 0)
                return;

            // The copy lets the writer reuse its buffer at once, as UdtProxyChannel's receive loop
            // does with its frame buffer.
            byte[] chunk = new byte[count];
            Buffer.BlockCopy(buffer, offset, chunk, 0, count);
            lock (_chunks)
                _chunks.Enqueue(chunk);
            _available.Release();
        }

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            if (_current == null)
            {
                await _available.WaitAsync(cancellationToken).ConfigureAwait(false);
                lock (_chunks)
                {
                    // Putting the Dispose count back means every later reader is woken the same
                    // way and also returns 0.
                    if (_chunks.Count == 0)
                    {
                        // Woken by Dispose with nothing left.
                        _available.Release();
                        return 0;
                    }
                    _current = _chunks.Dequeue();
                    _currentOffset = 0;
                }
            }

            // Example: a 10-byte chunk read with count 4 gives 4, 4 and 2; only the third read
            // clears _current, so the next read waits on the semaphore again.
            int n = Math.Min(count, _current.Length - _currentOffset);
            Buffer.BlockCopy(_current, _currentOffset, buffer, offset, n);
            _currentOffset += n;
            if (_currentOffset == _current.Length)
                _current = null;
            return n;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return ReadAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();
        }

        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;
                _available.Release();
            }
            base.Dispose(disposing);
        }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
