/*
 * Each frame is built on a thread-pool task and sent whole under a lock, so concurrent senders
 * never interleave bytes, while a long-running task reads frames back with exact-length reads. The
 * length uses BitConverter's host byte order, so both ends must share it. Every ending goes
 * through Dispose, whether a user's call, a failed send or the receive loop stopping. A
 * ReceiveAsync already waiting then returns 0, and later calls throw ObjectDisposedException.
 */
using System;
using System.Text;
using System.Threading.Tasks;

namespace WebsocketConnection
{
    /// <summary>
    /// The P2P twin of SocketProxyChannel over a connected UDT socket. Each frame is a
    /// UdtProxyDataType byte, a 4-byte length and the payload: binary frames feed a queue that
    /// ReceiveAsync reads, message frames raise OnReceivedMessage, and a closed socket or a failed
    /// send disposes the channel.
    /// </summary>
    internal class UdtProxyChannel : IProxyChannel
    {
        /// <summary>
        /// One type byte followed by a four-byte length.
        /// </summary>
        private const int FrameHeaderLength = 5;

        private bool _isStopped = false;
        private readonly Udt.Socket _socket;
        private readonly int _bufferSize;
        private readonly QueueStream _qStream = new QueueStream();
        private readonly object _sendLock = new object();

        public event MessageReceivedHandler OnReceivedMessage;

        public UdtProxyChannel(Udt.Socket socket, int bufferSize = 8192)
        {
            _socket = socket ?? throw new ArgumentNullException("socket");
            _bufferSize = bufferSize;
            // The loop starts here, so the socket must already be connected, and a message frame
            // that arrives before OnReceivedMessage has a handler is dropped.
            Task.Factory.StartNew(ReceiveLoop, TaskCreationOptions.LongRunning);
        }

        public void Dispose()
        {
            // Dispose is reached more than once, from the receive loop's end as well as from
            // callers and failed sends; the flag makes repeats return at once.
            if (_isStopped)
            {
                return;
            }
            _isStopped = true;

            try
            {
                _socket.Close();
                _qStream.Dispose();
            }
            catch (Exception ex)
            {
                LogManager.Log($"Dispose() -> Error occurs. {ex}", LogManager.LogLevel.Critical);
            }
            LogManager.Log("Dispose() -> UDT proxy channel is disposed.", LogManager.LogLevel.Always);
        }

        public Task<int> ReceiveAsync(byte[] data)
        {
            return ReceiveAsync(data, 0, data.Length);
        }

        public async Task<int> ReceiveAsync(byte[] data, int offset, int count)
        {
            if (_isStopped)
            {
                throw new ObjectDisposedException("UDT proxy channel has already disposed.");
            }
            return await _qStream.ReadAsync(data, offset, count);
        }

        public Task SendAsync(byte[] data)
        {
            return SendAsync(data, 0, data.Length);
        }

        public Task SendAsync(byte[] data, int offset, int count)
        {
            return SendFrameAsync(UdtProxyDataType.Binary, data, offset, count);
        }

        public Task SendMessageAsync(string message)
        {
            byte[] body = Encoding.UTF8.GetBytes(message);
            return SendFrameAsync(UdtProxyDataType.Message, body, 0, body.Length);
        }

        /// <summary>
        /// The returned task never faults from a send error: the error is logged and the channel
        /// disposed. Only the disposed check throws, synchronously, before any task exists.
        /// </summary>
        private Task SendFrameAsync(UdtProxyDataType type, byte[] data, int offset, int count)
        {
            if (_isStopped)
            {
                throw new ObjectDisposedException("UDT proxy channel has already disposed.");
            }

            return Task.Run(() =>
            {
                try
                {
                    // Example: a 3-byte payload gives an 8-byte frame: the type byte, the length 3
                    // in four bytes, then the payload.
                    byte[] frame = new byte[FrameHeaderLength + count];
                    frame[0] = (byte)type;
                    Buffer.BlockCopy(BitConverter.GetBytes(count), 0, frame, 1, 4);
                    Buffer.BlockCopy(data, offset, frame, FrameHeaderLength, count);
                    lock (_sendLock)
                        _socket.Send(frame, 0, frame.Length);
                }
                catch (Exception ex)
                {
                    LogManager.Log($"SendAsync() -> Error occurs. {ex}", LogManager.LogLevel.Critical);
                    Dispose();
                }
            });
        }

        private void ReceiveLoop()
        {
            byte[] header = new byte[FrameHeaderLength];
            byte[] buffer = new byte[_bufferSize];
            try
            {
                while (!_isStopped && ReadFully(header, FrameHeaderLength))
                {
                    int length = BitConverter.ToInt32(header, 1);
                    // The buffer only grows: with the default 8,192 bytes, a 20,000-byte frame
                    // replaces it with a 20,000-byte buffer that later frames reuse.
                    if (length > buffer.Length)
                        buffer = new byte[length];
                    if (!ReadFully(buffer, length))
                        break;

                    // Any type byte other than Message is treated as binary data;
                    // QueueStream.Write copies the bytes, so the buffer can be reused for the next
                    // frame.
                    if (header[0] == (byte)UdtProxyDataType.Message)
                        OnReceivedMessage?.Invoke(Encoding.UTF8.GetString(buffer, 0, length));
                    else
                        _qStream.Write(buffer, 0, length);
                }
            }
            catch (Exception ex)
            {
                LogManager.Log($"ReceiveLoop() -> {ex.Message}", LogManager.LogLevel.Critical);
            }
            Dispose();
        }

        /// <summary>
        /// Receive may return fewer bytes than asked, so this loops until count bytes are in; a 0
        /// means the peer closed, and a partly read frame is dropped.
        /// </summary>
        private bool ReadFully(byte[] buffer, int count)
        {
            for (int read = 0; read < count; )
            {
                int n = _socket.Receive(buffer, read, count - read);
                if (n == 0)
                    return false;
                read += n;
            }
            return true;
        }
    }
}
