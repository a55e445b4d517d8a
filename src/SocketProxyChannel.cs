/*
 * Turns a WebSocket relay connection into a byte-stream channel. The constructor subscribes to the
 * relay's closed and message events. Incoming binary frames are written into a QueueStream that
 * ReceiveAsync reads from, and text frames are raised through OnReceivedMessage. Outgoing bytes go
 * out as whole binary frames and strings as UTF-8 text frames. A relay close, a Close frame or a
 * failed send leads to Dispose, which unhooks the handlers, disposes the queue and raises Disposed
 * once.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.WebSockets;
using System.Threading.Tasks;

namespace WebsocketConnection
{
    internal class SocketProxyChannel : IProxyChannel
    {
        /// <summary>
        /// The first Dispose call sets this flag. After that, Dispose returns early and the public
        /// receive and send methods throw ObjectDisposedException.
        /// </summary>
        private bool _isStopped = false;

        /// <summary>
        /// Holds binary frame payloads between the relay's message handler, which writes them, and
        /// ReceiveAsync, which reads them.
        /// </summary>
        private QueueStream _qStream;
        private WebSocketRelayConnector _wsRelay;

        public event MessageReceivedHandler OnReceivedMessage;
        public event EventHandler Disposed;

        public SocketProxyChannel(WebSocketRelayConnector wsRelay)
        {
            _wsRelay = wsRelay ?? throw new ArgumentNullException("wsRelay");
            if ((_qStream = new QueueStream()) == null)
            {
                throw new Exception("Failed to create instance of QueueStream");
            }

            // Subscribing here means frames can arrive before any caller reads, so they wait in
            // the queue.
            _wsRelay.AddClosedHandler(OnWebSocketClosed);
            _wsRelay.AddMessageHandler(OnWebSocketRelayDataReceived);
        }

        public void Dispose()
        {
            if (_isStopped)
            {
                return;
            }

            // The flag is set before cleanup, so a re-entrant call, such as one from a Disposed
            // subscriber, returns at once.
            _isStopped = true;

            try
            {
                _wsRelay.RemoveClosedHandler(OnWebSocketClosed);
                _wsRelay.RemoveMessageHandler(OnWebSocketRelayDataReceived);
                _qStream.Dispose();
            }
            catch (Exception ex)
            {
                LogManager.Log($"Dispose() -> Error occurs. {ex}", LogManager.LogLevel.Critical);
            }

            // This line runs even when unhooking or disposing the queue threw, so Disposed is
            // still raised.
            LogManager.Log("Dispose() -> Relay proxy channel is disposed.", LogManager.LogLevel.Always);

            try
            {
                Disposed?.Invoke(this, new EventArgs());
            }
            catch (Exception ex)
            {
                LogManager.Log("SocketProxyChannel - Exception: " + ex.Message,
                    LogManager.LogLevel.Exception);
            }
        }

        public async Task<int> ReceiveAsync(byte[] data)
        {
            if (_isStopped)
            {
                throw new ObjectDisposedException("Relay proxy channel has already disposed.");
            }
            // Returns the number of bytes copied into data, as reported by the queue stream's
            // ReadAsync.
            return await _qStream.ReadAsync(data, 0, data.Length);
        }

        public async Task<int> ReceiveAsync(byte[] data, int offset, int count)
        {
            if (_isStopped)
            {
                throw new ObjectDisposedException("Relay proxy channel has already disposed.");
            }
            return await _qStream.ReadAsync(data, offset, count);
        }

        public async Task SendAsync(byte[] data)
        {
            if (_isStopped)
            {
                throw new ObjectDisposedException("Relay proxy channel has already disposed.");
            }

            try
            {
                // The whole array is sent as one complete binary frame, because endOfMessage is
                // true.
                await _wsRelay.SendAsync(data, WebSocketMessageType.Binary, true);
            }
            catch (Exception ex)
            {
                LogManager.Log($"SendAsync() -> Error occurs. {ex}", LogManager.LogLevel.Critical);
                // A failed send is not rethrown to the caller. Instead the channel is disposed, so
                // the next call throws ObjectDisposedException.
                Dispose();
            }
        }

        public async Task SendAsync(byte[] data, int offset, int count)
        {
            if (_isStopped)
            {
                throw new ObjectDisposedException("Relay proxy channel has already disposed.");
            }

            try
            {
                // Copies the slice into a new array. For example, offset 2 and count 3 on a
                // 10-byte buffer send bytes 2 to 4 as one frame.
                await _wsRelay.SendAsync(data.Skip(offset).Take(count).ToArray(), WebSocketMessageType.Binary, true);
            }
            catch (Exception ex)
            {
                LogManager.Log($"SendAsync() -> Error occurs. {ex}", LogManager.LogLevel.Critical);
                Dispose();
            }
        }

        public async Task SendMessageAsync(string message)
        {
            if (_isStopped)
            {
                throw new ObjectDisposedException("Relay proxy channel has already disposed.");
            }

            try
            {
                // Text frames carry the message as UTF-8 bytes, and the receiving side passes text
                // frames to OnReceivedMessage.
                await _wsRelay.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true);
            }
            catch (Exception ex)
            {
                LogManager.Log($"SendAsync() -> Error occurs. {ex}", LogManager.LogLevel.Critical);
                Dispose();
            }
        }

        private void OnWebSocketClosed(object s, EventArgs e)
        {
            Dispose();
        }

        /// <summary>
        /// Dispatches on frame type, and types other than the three handled are ignored.
        /// Exceptions, including those thrown by OnReceivedMessage subscribers, are logged and not
        /// passed back to the relay.
        /// </summary>
        private void OnWebSocketRelayDataReceived(object s, WebSocketDataEventArgs e)
        {
            try
            {
                if (e.Data.Type == WebSocketMessageType.Text)
                {
                    OnReceivedMessage?.Invoke(e.Data.Text);
                }
                else if (e.Data.Type == WebSocketMessageType.Binary)
                {
                    _qStream.Write(e.Data.Binary, 0, e.Data.Binary.Length);
                }
                else if (e.Data.Type == WebSocketMessageType.Close)
                {
                    LogManager.Log($"OnWebSocketRelayDataReceived() -> WebSocketMessageType.Close",
                        LogManager.LogLevel.Critical);
                    Dispose();
                }
            }
            catch (Exception ex)
            {
                LogManager.Log($"OnWebSocketRelayDataReceived() -> {ex}", LogManager.LogLevel.Critical);
            }
        }
    }
}
