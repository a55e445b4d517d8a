/*
 * Holds one client WebSocket to a relay server, builds its URL from a server address and a ticket,
 * sends and receives through it, and counts the bytes. CreateWebSocketConnectionAsync and Close
 * both take a one-slot semaphore, so replacing the socket and closing it do not overlap. Outgoing
 * text gets a one-byte ASCII prefix: "0" from SendMessageToServerAsync and "1" from SendAsync for
 * Text frames, while binary frames go out unchanged. Incoming messages and close events from the
 * wrapper go to subscribers, and a close from the wrapper also closes this connector.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using System.Threading;

namespace WebsocketConnection
{
    class WebSocketRelayConnector
    {
        ClientWebSocketWrapper _ws;
        /// <summary>
        /// Set by Close and never reset, so any later call to Close returns at once.
        /// </summary>
        bool _isStopped;
        int _seq;
        /// <summary>
        /// Sent and received totals each have their own lock, so updating one never waits on the
        /// other.
        /// </summary>
        ulong _receivedBytes;
        ulong _sentBytes;
        object _rcvBytesLock = new object();
        object _sntBytesLock = new object();
        /// <summary>
        /// An initial count of 1 lets only one caller at a time replace or close _ws.
        /// </summary>
        SemaphoreSlim _wsSem = new SemaphoreSlim(1);

        public bool IsReady { get { return (_ws.State == WebSocketState.Open); } }
        public WebSocketState State { get { return _ws.State; } }
        event EventHandler<WebSocketDataEventArgs> OnReceived;
        public event EventHandler OnClosed;

        public WebSocketRelayConnector()
        {
            _isStopped = false;
        }

        async void CloseInternal()
        {
            if (_ws != null)
            {
                await _ws.CloseAsync();
            }
        }

        public void Close()
        {
            if (_isStopped)
            {
                return;
            }
            _isStopped = true;
            _wsSem.Wait();
            try
            {
                CloseInternal();
            }
            finally
            {
                _wsSem.Release();
            }
        }

        public async Task<bool> CreateWebSocketConnectionAsync(string serverUrl, string deviceId, string deviceModel, string ticket)
        {
            try
            {
                string publicUrl = string.Empty;
                if (serverUrl.StartsWith("https://"))
                {
                    publicUrl = ("wss" + serverUrl.Remove(0, 5)) + "/rconn_" + ticket;
                }
                else if (serverUrl.StartsWith("http://"))
                {
                    publicUrl = ("ws" + serverUrl.Remove(0, 4)) + "/rconn_" + ticket;
                }
                else
                {
                    publicUrl = "wss://" + serverUrl + "/rconn_" + ticket;
                }

                _wsSem.Wait();
                try
                {
                    // Starts closing any previous socket before the new wrapper replaces it; that
                    // close runs asynchronously.
                    CloseInternal();
                    _ws = new ClientWebSocketWrapper(publicUrl);
                    if (_ws == null)
                    {
                        LogManager.Log("CreateRdpRelayConnectionAsync() -> Failed to create client WebSocket wrapper.", LogManager.LogLevel.Always);
                        return false;
                    }

                    _ws.OnMessage += MessageHandler;
                    _ws.OnClosed += ClosedHandler;

                    // Sub-protocols are added before ConnectAsync. The second one joins device id
                    // and model with an underscore, so id "A1" and model "M2" give "A1_M2".
                    _ws.Options?.AddSubProtocol(@"DisposableBind");
                    _ws.Options?.AddSubProtocol(deviceId + "_" + deviceModel);
                    bool ret = await _ws.ConnectAsync();
                    if (!ret)
                    {
                        LogManager.Log("CreateRdpRelayConnectionAsync() -> Failed to connect to WebSocket relay server.", LogManager.LogLevel.Always);
                        return false;
                    }

                    return ret;
                }
                finally
                {
                    _wsSem.Release();
                }
            }
            catch (Exception e)
            {
                // Any exception, from building the URL or from connecting, is logged, and the
                // method returns false.
                LogManager.Log(string.Format("CreateRdpRelayConnectionAsync() -> ERROR: {0}", e), LogManager.LogLevel.Always);
            }
            return false;
        }

        public async Task<bool> SendMessageToServerAsync(string msg)
        {
            try
            {
                if (_ws != null && IsReady)
                {
                    // action = 0 is string message from client to server
                    byte[] buffer = Encoding.ASCII.GetBytes("0");
                    byte[] body = Encoding.UTF8.GetBytes(msg);

                    // For example, "hi" is sent as the three bytes '0', 'h', 'i', and all three
                    // count toward _sentBytes.
                    byte[] data = buffer.Concat(body).ToArray<byte>();
                    bool ret = await _ws.SendAsync(data, WebSocketMessageType.Text, true);
                    if (ret)
                    {
                        lock (_sntBytesLock)
                        {
                            _sentBytes += (ulong)data.Length;
                        }
                    }
                    return ret;
                }
            }
            catch (Exception ex)
            {
                LogManager.Log("Exception: " + ex.Message, LogManager.LogLevel.Always);
            }
            return false;
        }

        public async Task<bool> SendAsync(byte[] data, WebSocketMessageType type, bool endOfMessage)
        {
            try
            {
                if (_ws != null && IsReady)
                {
                    // Only Text frames get the "1" prefix, and it is added on every call, so a
                    // text message sent in several parts with endOfMessage false gets a "1" before
                    // each part.
                    if (type == WebSocketMessageType.Text)
                    {
                        byte[] buffer = Encoding.ASCII.GetBytes("1");
                        data = buffer.Concat(data).ToArray<byte>();
                    }

                    bool ret = await _ws.SendAsync(data, type, endOfMessage);
                    if (ret)
                    {
                        lock (_sntBytesLock)
                        {
                            // The count includes the prefix byte.
                            _sentBytes += (ulong)data.Length;
                        }
                    }
                    return ret;
                }
            }
            catch (Exception ex)
            {
                LogManager.Log("Exception: " + ex.Message, LogManager.LogLevel.Always);
            }
            return false;
        }

        /// <summary>
        /// The parameter has the same name as the event, so the event is reached through this.
        /// </summary>
        public void AddClosedHandler(EventHandler OnClosed)
        {
            this.OnClosed += OnClosed;
        }

        public void RemoveClosedHandler(EventHandler OnClosed)
        {
            this.OnClosed -= OnClosed;
        }

        public void AddMessageHandler(EventHandler<WebSocketDataEventArgs> OnMessage)
        {
            // OnReceived is private, so these methods are the only way for callers to subscribe to
            // incoming data.
            this.OnReceived += OnMessage;
        }

        public void RemoveMessageHandler(EventHandler<WebSocketDataEventArgs> OnMessage)
        {
            this.OnReceived -= OnMessage;
        }

        private void ClosedHandler(object s, EventArgs e)
        {
            try
            {
                LogManager.Log("WebSocketRelayConnector - ClosedHandler", LogManager.LogLevel.Always);
                // Subscribers run before Close, and any exception they throw is logged, so Close
                // still runs.
                OnClosed?.Invoke(this, new EventArgs());
            }
            catch (Exception ex)
            {
                LogManager.Log("WebSocketRelayConnector - Exception: " + ex.Message, LogManager.LogLevel.Exception);
            }
            this.Close();
        }

        private void MessageHandler(object s, WebSocketDataEventArgs e)
        {
            try
            {
                WebSocketData data = e.Data;
                if (data.Type == WebSocketMessageType.Close)
                {
                    // A Close frame's reason is logged, and the frame is still passed to
                    // subscribers and counted.
                    LogManager.Log(string.Format("MessageHandler() -> Close reason [{0}]", data.Result.CloseStatusDescription), LogManager.LogLevel.Always);
                }

                OnReceived?.Invoke(s, e);

                lock (_rcvBytesLock)
                {
                    // Counted after subscribers run, so if a subscriber throws, the catch below
                    // skips this message's count.
                    _receivedBytes += (ulong)data.Result.Count;
                }
            }
            catch (Exception ex)
            {
                LogManager.Log(string.Format("MessageHandler() Error occurs. {0}", ex), LogManager.LogLevel.Always);
            }
        }
    }
}
