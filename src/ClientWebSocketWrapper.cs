/*
 * Wraps one ClientWebSocket: ConnectAsync opens it and, only on success, starts a background
 * receive loop. The loop joins frames into whole messages, raises OnMessage for each, and raises
 * OnClosed once it ends, whether the socket left the Open state or a receive threw. SendAsync
 * passes every send through a one-slot semaphore, because ClientWebSocket allows only one send in
 * progress at a time.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WebsocketConnection
{
    /// <summary>
    /// One whole websocket message: Text for a text frame, Binary for a binary frame, and the
    /// last receive result.
    /// </summary>
    class WebSocketData
    {
        public WebSocketMessageType Type;
        public string Text;
        public byte[] Binary;
        public WebSocketReceiveResult Result;
    }

    class WebSocketDataEventArgs : EventArgs
    {
        public WebSocketData Data { get; }

        public WebSocketDataEventArgs(WebSocketData data)
        {
            Data = data;
        }
    }

    /// <summary>
    /// A ClientWebSocket with a receive loop that raises OnMessage for each whole message and
    /// OnClosed once the socket is no longer open.
    /// </summary>
    class ClientWebSocketWrapper
    {
        private readonly ClientWebSocket _ws = new ClientWebSocket();
        private readonly Uri _uri;
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1);

        public event EventHandler<WebSocketDataEventArgs> OnMessage;
        public event EventHandler OnClosed;

        public ClientWebSocketOptions Options => _ws.Options;
        public WebSocketState State => _ws.State;

        public ClientWebSocketWrapper(string url)
        {
            _uri = new Uri(url);
        }

        public async Task<bool> ConnectAsync()
        {
            try
            {
                await _ws.ConnectAsync(_uri, CancellationToken.None);
            }
            catch (Exception ex)
            {
                LogManager.Log("ClientWebSocketWrapper - ConnectAsync: " + ex.Message, LogManager.LogLevel.Exception);
                // On failure the receive loop is never started, so OnClosed is not raised for a
                // failed connect.
                return false;
            }
            _ = Task.Run(ReceiveLoop);
            return true;
        }

        public async Task<bool> SendAsync(byte[] data, WebSocketMessageType type, bool endOfMessage)
        {
            await _sendLock.WaitAsync();
            try
            {
                // A failed send throws to the caller rather than returning false; the finally
                // still frees the lock for the next sender.
                await _ws.SendAsync(new ArraySegment<byte>(data), type, endOfMessage, CancellationToken.None);
                return true;
            }
            finally
            {
                _sendLock.Release();
            }
        }

        public async Task CloseAsync()
        {
            try
            {
                // A close handshake is allowed only in Open or CloseReceived; any other state,
                // such as Connecting or CloseSent, gets an abort instead.
                if (_ws.State == WebSocketState.Open || _ws.State == WebSocketState.CloseReceived)
                    await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
                else
                    _ws.Abort();
            }
            catch (Exception ex)
            {
                LogManager.Log("ClientWebSocketWrapper - CloseAsync: " + ex.Message, LogManager.LogLevel.Exception);
                _ws.Abort();
            }
        }

        private async Task ReceiveLoop()
        {
            // Longer messages still arrive whole, appended read by read: 150,000 bytes take at
            // least three reads, such as 65,536 + 65,536 + 18,928.
            var buffer = new byte[64 * 1024];
            try
            {
                while (_ws.State == WebSocketState.Open)
                {
                    using (var message = new MemoryStream())
                    {
                        WebSocketReceiveResult result;
                        do
                        {
                            result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                            message.Write(buffer, 0, result.Count);
                        } while (!result.EndOfMessage);

                        // Result is the last read's result, so its Count is that fragment's size,
                        // not the message length: 18,928 in the example above.
                        var data = new WebSocketData { Type = result.MessageType, Result = result };
                        if (result.MessageType == WebSocketMessageType.Text)
                            data.Text = Encoding.UTF8.GetString(message.ToArray());
                        else
                            data.Binary = message.ToArray();
                        // Handlers run on the loop's thread, so the next message is not read until
                        // they return.
                        OnMessage?.Invoke(this, new WebSocketDataEventArgs(data));

                        // A Close message is first delivered to handlers with its status in
                        // Result. This call then completes the handshake, and the loop ends on its
                        // next state check.
                        if (result.MessageType == WebSocketMessageType.Close)
                            await CloseAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Log("ClientWebSocketWrapper - ReceiveLoop: " + ex.Message, LogManager.LogLevel.Exception);
            }
            OnClosed?.Invoke(this, EventArgs.Empty);
        }
    }
}
