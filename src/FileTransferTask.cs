/*
 * Bridges a local TCP client to a remote peer. Traffic starts on a websocket proxy channel and can
 * move to a UDT peer-to-peer channel or to WiFi-Direct once both sides agree. Text messages on the
 * proxy drive the handshake: a server bind triggers sending this device's attributes, and the
 * peer's attributes open the local TCP connection and may start UDP punching through the signaling
 * sender. Each side then announces the transport it will send on, and when the two announcements
 * match, Start switches the forwarding loops over. Close tears everything down once, and observers
 * follow TaskStateChanged and Disposed.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using WebsocketConnection.Signaling;
using WebsocketConnection.Signaling.DataCollection;

namespace WebsocketConnection
{
    /// <summary>
    /// Each instance handles one transfer session. Close is serialized by _cancelLock and signaling
    /// sender setup by _signaling_sem; all other state is read and written directly by the message
    /// handler, the forwarding tasks and callers.
    /// </summary>
    class FileTransferTask
    {
        /// <summary>
        /// Websocket channel that carries the control text messages and, until a switch, the
        /// transfer bytes; set to null once disposed so later checks skip it.
        /// </summary>
        private SocketProxyChannel _proxy;
        /// <summary>
        /// Peer-to-peer channel built over the UDT socket after a successful punch; null when
        /// punching was skipped or failed, and then the websocket remains the data path.
        /// </summary>
        private UdtProxyChannel _udtProxy;
        /// <summary>
        /// Connection to the local service on localhost at tcpPort; every forwarding loop reads
        /// from or writes to its stream.
        /// </summary>
        private TcpClient _forwardClient;
        /// <summary>
        /// Size of each forwarding buffer and of the TCP socket buffers, 8192 bytes unless the
        /// constructor is given another value.
        /// </summary>
        private int _bufferSize;
        /// <summary>
        /// Role sent by the server in DisposableBind; it is parsed and logged only.
        /// </summary>
        private int _role;
        /// <summary>
        /// Transport this side last announced to the peer through StartSendTypeAsync; starts at 0,
        /// and announcing the same type again sends nothing.
        /// </summary>
        private int _taskSendStart;
        /// <summary>
        /// Local NAT and interface details; when null, no signaling sender is created and no
        /// p2pInfo is advertised to the peer.
        /// </summary>
        private P2pInfo _p2pInfo;
        /// <summary>
        /// Peer NAT and interface details read from its DeviceAttributes message and passed to the
        /// signaling sender for punching.
        /// </summary>
        private P2pInfo _targetP2pInfo;
        /// <summary>
        /// Performs UDP punching and the UDT connect; released once the websocket path is chosen or
        /// the task closes.
        /// </summary>
        private SignalingSender _signalingSender;
        /// <summary>
        /// P2P failure code the peer reported in startWebSocketSend, passed on in the signaling
        /// report.
        /// </summary>
        private int _p2pTargetFailReason;

        public event EventHandler TaskStateChanged;
        public event EventHandler Disposed;

        /// <summary>
        /// Set on the first Start call and never cleared here, so Start runs its body at most once.
        /// </summary>
        public bool IsStarting { get; private set; }
        /// <summary>
        /// True until Init runs, so before Init, Close does nothing and the forwarding loops exit
        /// at once.
        /// </summary>
        public bool IsStopped { get; private set; } = true;
        /// <summary>
        /// Set by StartIntroConnection and never cleared here, so the local TCP connection is
        /// opened at most once.
        /// </summary>
        public bool SendingRequest { get; private set; }
        public bool IsStarted { get; private set; }
        /// <summary>
        /// Set when this device's P2P details went out in its DeviceAttributes message.
        /// </summary>
        public bool P2pInfoUsed { get; private set; }
        /// <summary>
        /// Set only by ActiveClose, before Close runs.
        /// </summary>
        public bool IsActiveClose { get; private set; }

        /// <summary>
        /// Filled field by field from the peer's DeviceAttributes message; fields the peer omits
        /// keep their previous values.
        /// </summary>
        public TargetDeviceInfo _targetDeviceInfo = new TargetDeviceInfo();
        public LocalDeviceInfo _localDeviceInfo = new LocalDeviceInfo();

        /// <summary>
        /// Holds a Task_State value; changes are published through TaskStateChanged, except the
        /// TaskStop set by Close, which raises Disposed instead.
        /// </summary>
        public int TaskCurrentState { get; private set; }
        /// <summary>
        /// Transport used for forwarding; set only when the local announcement matches the peer's
        /// and Start has not begun.
        /// </summary>
        public int TaskSocketType { get; private set; }
        /// <summary>
        /// Set when Start moves to UDT: ForwardToClientTask then stops reading the websocket and
        /// ForwardToProxyTask sends each chunk to the UDT channel.
        /// </summary>
        public bool ConnectionChanged { get; private set; }


        /// <summary>
        /// UDT when a UDT channel was built after the peer's attributes arrived, otherwise
        /// WebSocket.
        /// </summary>
        public int LocalSocketType { get; private set; }
        /// <summary>
        /// Transport the peer announced through its startWebSocketSend, startP2pSend or
        /// startWiFiDirectSend command.
        /// </summary>
        public int TargetSocketType { get; private set; }

        /// <summary>
        /// Serializes Close so that concurrent callers tear the task down only once.
        /// </summary>
        private readonly object _cancelLock = new object();
        /// <summary>
        /// Single-slot semaphore guarding creation and start of the signaling sender.
        /// </summary>
        System.Threading.SemaphoreSlim _signaling_sem = new System.Threading.SemaphoreSlim(1);

        /// <summary>
        /// Base URL for the signaling report; a non-empty serverUrl passed to the constructor
        /// replaces it.
        /// </summary>
        public string _currentServerURL = "https://relay-us-01.example";

        /// <summary>
        /// Bit flags and details of local P2P success or failure, filled by the signaling sender
        /// and reported to the server and to the peer.
        /// </summary>
        ReasonCollection _p2pReasonCollection = new ReasonCollection();

        private int _wifiDirecLocalFailReason = 0;
        /// <summary>
        /// WiFi-Direct failure code the peer reported in startWebSocketSend.
        /// </summary>
        public int _wifiDirectTargetFailReason = 0;
        /// <summary>
        /// _p2pInfo must be set before CreateSignalingSender runs, since that method returns false
        /// and creates no sender when it is null. The proxy subscriptions at the end let the
        /// handshake begin as soon as the first message arrives.
        /// </summary>
        public FileTransferTask(LocalDeviceInfo localDeviceInfo, string serverUrl, P2pInfo localP2pInfo, SocketProxyChannel proxy, int bufferSize = 8192)
        {
            // A null or empty serverUrl keeps the default base URL.
            if (!String.IsNullOrEmpty(serverUrl))
            {
                _currentServerURL = serverUrl;
            }

            _p2pInfo = localP2pInfo;
            CreateSignalingSender();
            _localDeviceInfo = localDeviceInfo;
            _bufferSize = bufferSize;

            _proxy = proxy ?? throw new ArgumentNullException("proxy");
            // TextMessageHandler drives the handshake; WebsocketClosedHandler closes the task when
            // the websocket goes away unless another transport has taken over.
            _proxy.OnReceivedMessage += TextMessageHandler;
            _proxy.Disposed += WebsocketClosedHandler;
        }

        /// <summary>
        /// Must run before transfer: it clears IsStopped so Close takes effect and the forwarding
        /// loops keep running, then publishes the Signaling state.
        /// </summary>
        public void Init()
        {
            IsStopped = false;
            TaskCurrentState = (int)Task_State.Signaling;
            TaskStateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Switches forwarding to the agreed TaskSocketType and enters Transfering, returning true
        /// only when the local TCP client exists. CallerMemberName records the caller for the log.
        /// Without a TCP client, or on an exception, the task is closed and false returned; a
        /// repeat call only logs and returns false.
        /// </summary>
        public bool Start([CallerMemberName] string memberName = "")
        {
            try
            {
                if (!IsStarting)
                {
                    IsStarting = true;
                    LogManager.Log("CloudTransferTask - Member (" + memberName + ") calls this function", LogManager.LogLevel.Always);

                    if (_forwardClient != null)
                    {
                        LogManager.Log(string.Format("CloudTransferTask - TaskSocketType: {0}", TaskSocketType), LogManager.LogLevel.Always);
                        IsStarted = true;

                        // For UDT the UDT-to-TCP loop starts and ConnectionChanged is set, which
                        // ends the websocket-to-TCP loop and redirects TCP reads to UDT. If
                        // disposing the websocket raises Disposed, WebsocketClosedHandler sees the
                        // Udt type and only logs.
                        if (TaskSocketType == (int)Socket_Type.Udt && _udtProxy != null)
                        {
                            _ = Task.Run(ForwardToUdtClientTask);
                            ConnectionChanged = true;

                            // Only the sender drops the websocket here; the receiver keeps it
                            // open.
                            if (_localDeviceInfo.isSender && _proxy != null)
                            {
                                _proxy.Dispose();
                                _proxy = null;
                            }
                        }
                        else if (TaskSocketType == (int)Socket_Type.WIFIDirect)
                        {
                            // Data is not forwarded here for WiFi-Direct; the sender only drops
                            // the websocket.
                            if (_localDeviceInfo.isSender && _proxy != null)
                            {
                                _proxy.Dispose();
                                _proxy = null;
                            }
                        }
                        else if (TaskSocketType == (int)Socket_Type.WebSocket && _proxy != null)
                        {
                            // Staying on the websocket, so the unused UDT channel is released.
                            if (_udtProxy != null)
                            {
                                _udtProxy.Dispose();
                                _udtProxy = null;
                            }
                        }
                        else
                        {
                            LogManager.Log("CloudTransferTask - Unknown TaskSocketType", LogManager.LogLevel.Always);
                        }


                        // The report below is sent only on the first entry into Transfering, only
                        // by the sender, and neither for the WiFi-Direct transport nor for the
                        // WiFi-Direct-only function.
                        if (TaskCurrentState != (int)Task_State.Transfering)
                        {
                            TaskCurrentState = (int)Task_State.Transfering;
                            TaskStateChanged?.Invoke(this, EventArgs.Empty);

                            if (_localDeviceInfo.isSender 
                                && TaskSocketType != (int)Socket_Type.WIFIDirect
                                && _localDeviceInfo.functionType != (int)FunctionalityType.WiFiDirectOnly)
                            {
                                //send info
                                _ = Task.Run(() =>
                                {
                                    LogManager.Log(string.Format("CloudTransferTask - send SignalingInfo, debug({0})",
                                        GlobalVariable.isDebugLog), LogManager.LogLevel.Critical);
                                    // Collects both devices' model, NAT and interface details.
                                    // Values fall back to Unknown when either P2pInfo is missing,
                                    // and ConnectionMethod is P2P exactly when a UDT channel
                                    // exists.
                                    SignalingInfo signalingInfo = new SignalingInfo
                                    {
                                        ModelName = _localDeviceInfo.deviceModel,
                                        OS = (int)Signal_OS.Android,
                                        OSVersion = _localDeviceInfo.osVersion,
                                        ServiceVersion = _localDeviceInfo.serviceVersion,
                                        AppVersion = _localDeviceInfo.appVersion,
                                        ConnectionMethod = _udtProxy != null ? (int)Signal_ConnectionMethod.P2P : (int)Signal_ConnectionMethod.WebSocket,
                                        SenderDeviceId = _localDeviceInfo.deviceId,
                                        SenderNatType = _p2pInfo != null ? _p2pInfo.natType : (int)STUN_NatType.Unknown,
                                        SenderNICount = _p2pInfo != null ? _p2pInfo.niCount : (int)Signaling_NIC.Unknown,
                                        ReceiverDeviceId = _targetDeviceInfo.DeviceId,
                                        ReceiverNatType = _targetP2pInfo != null ? _targetP2pInfo.natType : (int)STUN_NatType.Unknown,
                                        ReceiverNICount = _targetP2pInfo != null ? _targetP2pInfo.niCount : (int)Signaling_NIC.Unknown,
                                        SenderNIType = _p2pInfo != null ? _p2pInfo.niType : (int)NetworkInterfaceType.Unknown,
                                        ReceiverNIType = _targetP2pInfo != null ? _targetP2pInfo.niType : (int)NetworkInterfaceType.Unknown,
                                        IsDebug = GlobalVariable.isDebugLog,
                                        RecordID = System.Guid.NewGuid().ToString(),
                                        Recorder = (int)Recoder_Type.FileTransferTask,
                                        ReceiverModelName = _targetDeviceInfo.DeviceModel
                                    };

                                    // On P2P the success flags and the punch and connect timings
                                    // are reported; on the websocket path both sides' failure
                                    // codes are reported instead.
                                    if (_udtProxy != null)
                                    {//p2p
                                        signalingInfo.SuccessReason = _p2pReasonCollection.Success;
                                        signalingInfo.udtConnectTime = _signalingSender._udtConnectTime;
                                        signalingInfo.udpPunchTime = _signalingSender._udpPunchTime;
                                    }
                                    else
                                    {
                                        signalingInfo.SenderFailReason = _p2pReasonCollection.Fail;
                                        signalingInfo.ReceiverFailReason = _p2pTargetFailReason;

                                        // The websocket fallback has released the signaling
                                        // sender by now, and then no times are known.
                                        signalingInfo.udtConnectTime = _signalingSender?._udtConnectTime ?? 0;
                                        signalingInfo.udpPunchTime = _signalingSender?._udpPunchTime ?? 0;
                                    }

                                    var signalingInfoJson = JsonSerializerRelay.ToJSON(signalingInfo);
                                    // The report is sent inside Task.Run, so Start returns without
                                    // waiting for the server.
                                    SendSignalinginfo(signalingInfoJson);
                                });
                            }
                        }
                        return true;
                    }

                    // Reached when StartIntroConnection never opened the local connection.
                    LogManager.Log("CloudTransferTask - TcpClient not exist", LogManager.LogLevel.Always);
                    Close("Start");
                }
                else
                {
                    LogManager.Log("CloudTransferTask - Already start, Member (" + memberName + ") calls this function", LogManager.LogLevel.Always);
                }

            }
            catch (System.Exception ex)
            {
                LogManager.Log("CloudTransferTask - Exception: " + ex.ToString(), LogManager.LogLevel.Always);
                Close("Start");
            }

            return false;
        }

        /// <summary>
        /// Opens the local TCP connection and starts both websocket forwarding loops; it is called
        /// when the peer's attributes arrive. Once SendingRequest is set, later calls return false
        /// and do nothing. The TcpClient constructor connects synchronously, so a refused
        /// connection throws, which closes the task.
        /// </summary>
        public bool StartIntroConnection()
        {
            try
            {
                if (!SendingRequest)
                {
                    SendingRequest = true;

                    LogManager.Log(string.Format("new TcpClient, port: [{0}]", _localDeviceInfo.tcpPort), LogManager.LogLevel.Always);
                    // Connects to the local service on this machine at the port from
                    // LocalDeviceInfo.
                    _forwardClient = new TcpClient("localhost", _localDeviceInfo.tcpPort);

                    if (_forwardClient != null)
                    {
                        if (_proxy != null)
                        {
                            // Both directions start on the websocket; UDT can take over later in
                            // Start.
                            _ = Task.Run(ForwardToProxyTask);
                            _ = Task.Run(ForwardToClientTask);

                            // The sender moves to FunctionWaitingTransfering and the receiver to
                            // ConnectToDevice, each published only if the state changes.
                            if (_localDeviceInfo.isSender)
                            {
                                if (TaskCurrentState != (int)Task_State.FunctionWaitingTransfering)
                                {
                                    TaskCurrentState = (int)Task_State.FunctionWaitingTransfering;
                                    TaskStateChanged?.Invoke(this, EventArgs.Empty);
                                }

                            }
                            else
                            {
                                if (TaskCurrentState != (int)Task_State.ConnectToDevice)
                                {
                                    TaskCurrentState = (int)Task_State.ConnectToDevice;
                                    TaskStateChanged?.Invoke(this, EventArgs.Empty);
                                }
                            }

                            return true;
                        }

                        // Without a websocket there is nothing to forward to, so the task closes.
                        LogManager.Log("CloudTransferTask - StartIntroConnection Fail", LogManager.LogLevel.Always);
                        Close("StartIntroConnection");
                    }
                    else
                    {
                        LogManager.Log("CloudTransferTask - new TcpClient Fail", LogManager.LogLevel.Always);
                        Close("StartIntroConnection");
                    }
                }

            }
            catch (System.Exception ex)
            {
                LogManager.Log("Exception: " + ex.ToString(), LogManager.LogLevel.Always);
                Close("StartIntroConnection");
            }

            return false;
        }

        /// <summary>
        /// Returns the peer's info as JSON once DeviceAttributes has supplied a device name,
        /// otherwise an empty string.
        /// </summary>
        public string GetTargetDeviceInfo()
        {
            string rtnStr = string.Empty;
            if (!String.IsNullOrEmpty(_targetDeviceInfo.DeviceName))
            {
                rtnStr = JsonSerializerRelay.ToJSON(_targetDeviceInfo);
            }

            return rtnStr;
        }

        /// <summary>
        /// Runs when the websocket proxy is disposed. If the task has already moved to UDT or
        /// WiFi-Direct, losing the websocket is expected and only logged; otherwise the task
        /// closes.
        /// </summary>
        private void WebsocketClosedHandler(object s, EventArgs e)
        {
            if (TaskSocketType == (int)Socket_Type.Udt && _udtProxy != null)
            {
                LogManager.Log("WebsocketClosedHandler - Use P2P socket", LogManager.LogLevel.Critical);
            }
            else if (TaskSocketType == (int)Socket_Type.WIFIDirect)
            {
                LogManager.Log("WebsocketClosedHandler - Use WiFi-Direct", LogManager.LogLevel.Critical);
            }
            else
            {
                Close("WebsocketClosedHandler");
            }
        }

        /// <summary>
        /// Caller-requested close. A closeState other than TaskStop is published first, so
        /// listeners see that state before Close sets TaskStop; passing a failure state, for
        /// example, yields TaskStateChanged with that state and then Disposed.
        /// </summary>
        public void ActiveClose(int closeState = (int)Task_State.TaskStop, [CallerMemberName] string memberName = "")
        {
            LogManager.Log(string.Format("[ActiveClose] Member ({0}) calls this function, close state:{1}",
                memberName, (Task_State)closeState), LogManager.LogLevel.Always);

            // Set before Close, so Disposed handlers can already read it.
            IsActiveClose = true;

            if (closeState != (int)Task_State.TaskStop)
            {
                TaskCurrentState = closeState;
                TaskStateChanged?.Invoke(this, EventArgs.Empty);
            }

            Close("ActiveClose");
        }

        /// <summary>
        /// Teardown under _cancelLock. The first call after Init releases the TCP client, both
        /// channels and the signaling sender, sets TaskStop and raises Disposed; later calls, and
        /// calls before Init, do nothing. Disposed is raised while the lock is held, so a handler
        /// that calls Close again on the same thread re-enters the lock and finds IsStopped already
        /// set.
        /// </summary>
        private void Close([CallerMemberName] string memberName = "")
        {
            try
            {
                lock (_cancelLock)
                {
                    if (!IsStopped)
                    {
                        IsStopped = true;

                        LogManager.Log("CloudTransferTask - Member (" + memberName + ") calls this function", LogManager.LogLevel.Always);

                        if (_forwardClient != null)
                        {
                            _forwardClient.Close();
                            _forwardClient = null;
                        }

                        if (_proxy != null)
                        {
                            _proxy.Dispose();
                            _proxy = null;
                        }

                        if (_udtProxy != null)
                        {
                            _udtProxy.Dispose();
                            _udtProxy = null;
                        }

                        if (_signalingSender != null)
                        {
                            _signalingSender.Close("Close");
                            _signalingSender = null;
                        }

                        // TaskStop is set without raising TaskStateChanged; Disposed is the signal
                        // of the stop.
                        TaskCurrentState = (int)Task_State.TaskStop;
                        Disposed?.Invoke(this, EventArgs.Empty);
                    }
                }


            }
            catch (System.Exception ex)
            {
                LogManager.Log("CloudTransferTask - Exception: " + ex.ToString(), LogManager.LogLevel.Always);
            }
        }

        // udt client -> local client
        // transfer, udt data to tcp
        private async Task ForwardToUdtClientTask()
        {
            try
            {
                NetworkStream clientStream = _forwardClient.GetStream();
                // Sizes the socket send buffer to match the read buffer.
                _forwardClient.SendBufferSize = _bufferSize;
                var readBytes = 0;
                var buffer = new byte[_bufferSize];

                LogManager.Log("[ForwardToUdtClientTask] Start to ReceiveAsync _udtProxy", LogManager.LogLevel.Always);
                while (!IsStopped)
                {
                    if ((readBytes = await _udtProxy.ReceiveAsync(buffer, 0, buffer.Length)) != 0)
                    {
                        // In debug mode only partial chunks are logged: with an 8192-byte buffer,
                        // a 3000-byte read is logged and a full 8192-byte read is not.
                        if (GlobalVariable.isDebugLog && readBytes != _bufferSize)
                        {
                            LogManager.Log(string.Format("[ForwardToUdtClientTask] readBytes: {0}", readBytes), LogManager.LogLevel.Always);
                        }

                        // Write blocks until the local stream accepts the chunk, so chunks reach
                        // the client in the order they were received.
                        clientStream.Write(buffer, 0, readBytes);
                    }
                }

            }
            catch (Exception ex)
            {
                LogManager.Log("Exception: " + ex.ToString(), LogManager.LogLevel.Always);
                Close("ForwardToUdtClientTask");
            }
        }
        // local client -> proxy
        // transfer, tcp data to ws or udt
        private async Task ForwardToProxyTask()
        {
            try
            {
                NetworkStream clientStream = _forwardClient.GetStream();
                _forwardClient.ReceiveBufferSize = _bufferSize;

                var readBytes = 0;
                var buffer = new byte[_bufferSize];

                LogManager.Log("[ForwardToProxyTask] Start to Read _forwardClient", LogManager.LogLevel.Always);
                while (!IsStopped)
                {
                    // Synchronous Read inside an async method; it returns 0 when the local side
                    // has shut down its end.
                    if ((readBytes = clientStream.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        // Checked for every chunk, so the switch in Start takes effect between
                        // reads.
                        if (ConnectionChanged && TaskSocketType == (int)Socket_Type.Udt && _udtProxy != null)
                        {
                            if (GlobalVariable.isDebugLog && readBytes != _bufferSize)
                            {
                                LogManager.Log(string.Format("[ForwardToUdtProxyTask] readBytes: {0}", readBytes), LogManager.LogLevel.Always);
                            }
                            // Each send is awaited before the next read, keeping chunks in order.
                            await _udtProxy.SendAsync(buffer, 0, readBytes);
                        }
                        else
                        {
                            if (GlobalVariable.isDebugLog && readBytes != _bufferSize)
                            {
                                LogManager.Log(string.Format("[ForwardToProxyTask] readBytes: {0}", readBytes), LogManager.LogLevel.Always);
                            }
                            await _proxy.SendAsync(buffer, 0, readBytes);
                        }
                    }
                    else
                    {
                        // Looks the connection up in the system TCP table before leaving the loop.
                        if (IsTcpConnectionClosed(_forwardClient))
                            break;
                    }
                }

                // The local client ended while the task is still running; the task closes
                // whichever transport is active, and only the log text differs.
                if (!IsStopped)
                {
                    if (ConnectionChanged && TaskSocketType == (int)Socket_Type.Udt && _udtProxy != null)
                    {
                        LogManager.Log("[ForwardToProxyTask] Use P2P socket", LogManager.LogLevel.Critical);
                        Close("ForwardToProxyTask");
                        return;
                    }
                    else if (TaskSocketType == (int)Socket_Type.WIFIDirect)
                    {
                        LogManager.Log("[ForwardToProxyTask] Use WiFi-Direct", LogManager.LogLevel.Critical);
                        Close("ForwardToProxyTask");
                        return;
                    }
                    else
                    {
                        LogManager.Log(string.Format("[ForwardToProxyTask] tcp connection: {0} is closed, close this proxy task",
                        _forwardClient.Client.RemoteEndPoint), LogManager.LogLevel.Always);
                        Close("ForwardToProxyTask");
                    }
                    
                }

            }
            catch (Exception ex)
            {
                // The task closes in every branch; the branches differ only in their log text.
                if (ConnectionChanged && TaskSocketType == (int)Socket_Type.Udt && _udtProxy != null)
                {
                    LogManager.Log("[ForwardToProxyTask] Use P2P socket", LogManager.LogLevel.Critical);
                    Close("ForwardToProxyTask");
                    return;
                }
                else if (TaskSocketType == (int)Socket_Type.WIFIDirect)
                {
                    LogManager.Log("[ForwardToProxyTask] Use WiFi-Direct Exception", LogManager.LogLevel.Critical);
                    Close("ForwardToProxyTask");
                    return;
                }
                else
                {
                    LogManager.Log("Exception: " + ex.ToString(), LogManager.LogLevel.Always);
                    Close("ForwardToProxyTask");
                }
            }
        }
        // proxy -> local client
        // transfer, ws or udt data to tcp
        private async Task ForwardToClientTask()
        {
            try
            {
                NetworkStream clientStream = _forwardClient.GetStream();
                _forwardClient.SendBufferSize = _bufferSize;
                var readBytes = 0;
                var buffer = new byte[_bufferSize];

                LogManager.Log("[ForwardToClientTask] Start to ReceiveAsync _proxy", LogManager.LogLevel.Always);
                // ConnectionChanged ends this loop after the switch, and ForwardToUdtClientTask
                // takes over writing to the client.
                while (!IsStopped && !ConnectionChanged)
                {
                    if ((readBytes = await _proxy.ReceiveAsync(buffer, 0, buffer.Length)) != 0)
                    {
                        // Checked again after the await, since Start may have switched transports
                        // while waiting; data received in that case is dropped and logged.
                        if (!IsStopped && !ConnectionChanged)
                        {
                            if (GlobalVariable.isDebugLog && readBytes != _bufferSize)
                            {
                                LogManager.Log(string.Format("[ForwardToClientTask] readBytes: {0}", readBytes), LogManager.LogLevel.Always);
                            }
                            clientStream.Write(buffer, 0, readBytes);
                        }
                        else
                        {
                            LogManager.Log(string.Format("[ForwardToClientTask] IsStopped:{0}, ConnectionChanged:{1}",
                                IsStopped, ConnectionChanged), LogManager.LogLevel.Always);
                        }
                    }
                    else
                    {
                        LogManager.Log("[ForwardToClientTask] receiveAsync fail", LogManager.LogLevel.Critical);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // After a move to UDT or WiFi-Direct, a websocket failure leaves the task open;
                // otherwise it closes.
                if (ConnectionChanged && TaskSocketType == (int)Socket_Type.Udt && _udtProxy != null)
                {
                    LogManager.Log("[ForwardToClientTask] Use P2P socket", LogManager.LogLevel.Critical);
                    return;
                }
                else if (TaskSocketType == (int)Socket_Type.WIFIDirect)
                {
                    LogManager.Log("[ForwardToClientTask] Use WiFi-Direct", LogManager.LogLevel.Critical);
                    return;
                }
                else
                {
                    LogManager.Log("Exception: " + ex.ToString(), LogManager.LogLevel.Always);
                    Close("ForwardToClientTask");
                }
            }
        }

        /// <summary>
        /// Finds the connection in the machine's active TCP table by its remote endpoint, such as
        /// the local service's loopback address and port. An entry that is not found counts as
        /// closed, and so does one in CloseWait, Closed or Closing; any other state counts as open.
        /// SingleOrDefault throws if several entries match, and ForwardToProxyTask's catch handles
        /// that.
        /// </summary>
        private bool IsTcpConnectionClosed(TcpClient tcpClient)
        {
            IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
            TcpConnectionInformation foundConnection = properties.GetActiveTcpConnections().SingleOrDefault(x => x.RemoteEndPoint.Equals(tcpClient.Client.RemoteEndPoint));

            if (foundConnection != null)
            {
                LogManager.Log(string.Format("[IsTcpConnectionClosed] Tcp connection: {0}, state: {1}", tcpClient.Client.RemoteEndPoint, foundConnection.State), LogManager.LogLevel.Always);
                if (foundConnection.State == TcpState.CloseWait || foundConnection.State == TcpState.Closed || foundConnection.State == TcpState.Closing)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Tells the peer which transport this side will send on, and starts the transfer when that
        /// matches the peer's announcement. Repeating the last announced type sends nothing but
        /// still checks for a match, so a call made after the peer's command has arrived starts the
        /// transfer. Exceptions are only logged.
        /// </summary>
        public async Task StartSendTypeAsync(int ConnectionType, int wifidirectFailReason)
        {
            // The casts only make the log show type names; values outside Socket_Type print as
            // numbers.
            LogManager.Log(string.Format("StartSendType: {0}, Last StartSendType: {1}", (Socket_Type)ConnectionType, (Socket_Type)_taskSendStart), LogManager.LogLevel.Critical);
            try
            {
                if (_taskSendStart != ConnectionType)
                {
                    // UDT is chosen only when a UDT channel exists; UDT without a channel, or any
                    // type other than WiFi-Direct, falls through to the websocket branch.
                    if (ConnectionType == (int)Socket_Type.Udt && _udtProxy != null)
                    {//p2p
                        _taskSendStart = (int)Socket_Type.Udt;

                        //tell target start p2p send
                        JObject cmd = new JObject
                        {
                            ["cmd"] = "startP2pSend"
                        };

                        LogManager.Log("Send startP2pSend", LogManager.LogLevel.Critical);
                        // Commands to the peer go over the websocket proxy as compact JSON with a
                        // cmd field.
                        await _proxy.SendMessageAsync(cmd.ToString(Formatting.None));
                    }
                    else if(ConnectionType == (int)Socket_Type.WIFIDirect)
                    {//wifi
                        _taskSendStart = (int)Socket_Type.WIFIDirect;

                        //tell target start wifidirec send
                        JObject cmd = new JObject
                        {
                            ["cmd"] = "startWiFiDirectSend"
                        };

                        LogManager.Log("Send startWiFiDirectSend", LogManager.LogLevel.Critical);
                        await _proxy.SendMessageAsync(cmd.ToString(Formatting.None));
                    }
                    else
                    {
                        _taskSendStart = (int)Socket_Type.WebSocket;

                        // The websocket announcement carries the local P2P failure flags and,
                        // unless the peer reported a Mac platform, the WiFi-Direct failure code.
                        JObject content = new JObject();
                        content.Add("failReason", _p2pReasonCollection.Fail);
                        // A missing or non-numeric platform leaves devicePlatform at 0, which is
                        // then compared like any other value.
                        int.TryParse(_targetDeviceInfo.DevicePlatform, out int devicePlatform);
                        if (devicePlatform != DeviceCategory.Mac) {
                            content.Add("failWifiDirectReason", wifidirectFailReason);
                        }
                        //tell target start ws send
                        JObject cmd = new JObject
                        {
                            ["cmd"] = "startWebSocketSend",
                            ["content"] = content
                        };

                        LogManager.Log("Send startWebSocketSend: " + cmd.ToString(Formatting.None), LogManager.LogLevel.Critical);
                        await _proxy.SendMessageAsync(cmd.ToString(Formatting.None));
                        // With the websocket chosen the signaling sender is no longer needed;
                        // Start's report then falls back to zero timings.
                        if ( _signalingSender != null )
                        {
                            _signalingSender.Close("StartSendTypeAsync");
                            _signalingSender = null;
                        }
                    }
                }
                else
                {
                    LogManager.Log(string.Format("Same StartSendType: {0}", (Socket_Type)ConnectionType), LogManager.LogLevel.Critical);
                }

                // TargetSocketType comes from the peer's start command; Start runs only when both
                // sides agree and it has not begun, and it runs on a pool thread.
                if (_taskSendStart == TargetSocketType)
                {
                    if (!IsStarting)
                    {
                        TaskSocketType = _taskSendStart;
                        _ = Task.Run(() => { return Start(); });
                    }
                }

            }
            catch (Exception ex)
            {
                LogManager.Log("Exception: " + ex.Message, LogManager.LogLevel.Always);
            }
        }

        /// <summary>
        /// Handles text from the proxy as an async void method. The first character selects the
        /// source and the rest is JSON with a cmd field; for example 1{"cmd":"startP2pSend"} is a
        /// peer message with the command startP2pSend. Any failure, including an empty message,
        /// invalid JSON or a missing cmd, is caught and logged.
        /// </summary>
        private async void TextMessageHandler(string message)
        {
            try
            {
                var type = message.Substring(0, 1);
                var content = message.Substring(type.Length);

                // Prefix 0 marks messages from the server.
                if (type == "0")
                {
                    if (GlobalVariable.isDebugLog)
                    {
                        LogManager.Log("MessageHandler() -> Get server message [" + content + "]", LogManager.LogLevel.Always);
                    }

                    JObject message_jobj = JObject.Parse(content);

                    string command = message_jobj.Property("cmd").Value.ToString();

                    // Binding done: record the role, publish BindSuccess if not already in it,
                    // then send this device's attributes to the peer.
                    if (command == "DisposableBind")
                    {
                        if (message_jobj.ContainsKey("role"))
                        {
                            // A non-numeric role leaves _role at 0.
                            int.TryParse(message_jobj.Property("role").Value.ToString(), out _role);
                            LogManager.Log(string.Format("role:{0}, Send ExchangeDeviceInfo()", _role), LogManager.LogLevel.Always);
                        }

                        if (TaskCurrentState != (int)Task_State.BindSuccess)
                        {
                            TaskCurrentState = (int)Task_State.BindSuccess;
                            TaskStateChanged?.Invoke(this, EventArgs.Empty);
                        }
                        await ExchangeDeviceInfo();
                        return;
                    }
                    else if (command == "DisableCode")
                    {
                        // Publishes BindSuccess even when it is already the current state.
                        TaskCurrentState = (int)Task_State.BindSuccess;
                        TaskStateChanged?.Invoke(this, EventArgs.Empty);
                        return;
                    }
                }
                else if (type == "1")
                {
                    // Prefix 1 marks messages relayed from the peer.
                    if (GlobalVariable.isDebugLog)
                    {
                        LogManager.Log("MessageHandler() -> Get target message [" + content + "]", LogManager.LogLevel.Always);
                    }

                    JObject peerMessage_jobj = JObject.Parse(content);

                    string cmd = peerMessage_jobj.Property("cmd").Value.ToString();
                    LogManager.Log("content - command: " + cmd, LogManager.LogLevel.Always);

                    // Peer attributes: store them, open the local connection, then try P2P
                    // punching if both sides supplied P2P details.
                    if (cmd == "DeviceAttributes")
                    {
                        JToken jtoken_peerMessage = peerMessage_jobj.Property("content").Value;
                        if (jtoken_peerMessage.Type == JTokenType.Object)
                        {
                            if (((JObject)jtoken_peerMessage).ContainsKey("deviceName"))
                            {
                                _targetDeviceInfo.DeviceName = ((JObject)jtoken_peerMessage).Property("deviceName").Value.ToString();
                            }

                            if (((JObject)jtoken_peerMessage).ContainsKey("devicePlatform"))
                            {
                                _targetDeviceInfo.DevicePlatform = ((JObject)jtoken_peerMessage).Property("devicePlatform").Value.ToString();
                            }

                            if (((JObject)jtoken_peerMessage).ContainsKey("deviceType"))
                            {
                                _targetDeviceInfo.DeviceType = ((JObject)jtoken_peerMessage).Property("deviceType").Value.ToString();
                            }

                            if (((JObject)jtoken_peerMessage).ContainsKey("deviceId"))
                            {
                                _targetDeviceInfo.DeviceId = ((JObject)jtoken_peerMessage).Property("deviceId").Value.ToString();
                            }

                            if (((JObject)jtoken_peerMessage).ContainsKey("modelName"))
                            {
                                _targetDeviceInfo.DeviceModel = ((JObject)jtoken_peerMessage).Property("modelName").Value.ToString();
                            }

                            if (((JObject)jtoken_peerMessage).ContainsKey("wiFiDirectInfo"))
                            {
                                JToken jtoken_wiFiDirectInfo = ((JObject)jtoken_peerMessage).Property("wiFiDirectInfo").Value;
                                if (jtoken_peerMessage.Type == JTokenType.Object)
                                {
                                    if (((JObject)jtoken_wiFiDirectInfo).ContainsKey("deviceName"))
                                    {
                                        _targetDeviceInfo.wifidirecDevicename = ((JObject)jtoken_wiFiDirectInfo).Property("deviceName").Value.ToString();
                                    }

                                    if (((JObject)jtoken_wiFiDirectInfo).ContainsKey("port"))
                                    {
                                        // The port is converted to UInt16; a value outside 0 to
                                        // 65535 throws and ends handling of this message.
                                        _targetDeviceInfo.wifidirecTcpport = (UInt16)((JObject)jtoken_wiFiDirectInfo).Property("port").Value;
                                        if (GlobalVariable.isDebugLog)
                                        {
                                            LogManager.Log(string.Format("DeviceAttributes - DeviceName: {0}, wifidirectTcpport: {1}",
                                            _targetDeviceInfo.wifidirecDevicename, _targetDeviceInfo.wifidirecTcpport), LogManager.LogLevel.Always);
                                        }
                                    }
                                }
                            }
                            LogManager.Log("DeviceAttributes - DeviceName: " + _targetDeviceInfo.DeviceName + ", DevicePlatform: " + _targetDeviceInfo.DevicePlatform + ", DeviceType: " + _targetDeviceInfo.DeviceType + ", DeviceId: " + _targetDeviceInfo.DeviceId + ", DeviceModel: " + _targetDeviceInfo.DeviceModel, LogManager.LogLevel.Always);

                            // Punching is attempted only after the local TCP connection and the
                            // websocket loops are running.
                            if (StartIntroConnection())
                            {
                                if (_localDeviceInfo.functionType != (int)FunctionalityType.WiFiDirectOnly)
                                {

                                    if (((JObject)jtoken_peerMessage).ContainsKey("p2pInfo"))
                                    {
                                        string p2pinfoStr = ((JObject)jtoken_peerMessage).Property("p2pInfo").Value.ToString();
                                        // Deserialized from the JSON text of the p2pInfo value;
                                        // the signaling sender punches toward these addresses.
                                        _targetP2pInfo = JsonSerializerRelay.DeserializeJSon<P2pInfo>(p2pinfoStr);
                                        if (GlobalVariable.isDebugLog)
                                        {
                                            // The log copy masks secretKey, while _targetP2pInfo
                                            // keeps the real value.
                                            JToken loggedTargetP2pInfo = ((JObject)jtoken_peerMessage).Property("p2pInfo").Value.DeepClone();
                                            if (loggedTargetP2pInfo is JObject loggedTargetObj && loggedTargetObj.ContainsKey("secretKey"))
                                            {
                                                loggedTargetObj["secretKey"] = "***";
                                            }
                                            LogManager.Log("DeviceAttributes - Target P2pInfo: " + loggedTargetP2pInfo.ToString(), LogManager.LogLevel.Always);
                                        }


                                        if (_p2pInfo != null && _signalingSender != null)
                                        {
                                            try
                                            {
                                                // Start's punch is awaited under _signaling_sem, so
                                                // CreateSignalingSender cannot replace the sender
                                                // meanwhile; the semaphore is released on both the
                                                // normal and the exception path.
                                                _signaling_sem.Wait();
                                                if (await _signalingSender.Start(_targetP2pInfo, _localDeviceInfo.isSender, _p2pReasonCollection))
                                                {
                                                    LogManager.Log(string.Format("_udtConnectSocket {0}, _udtAcceptSocket {1}",
                                                        _signalingSender._udtConnectSocket?.State,
                                                        _signalingSender._udtAcceptSocket?.State),
                                                        LogManager.LogLevel.Always);

                                                    // A UDT channel is built only when the punch
                                                    // succeeded and the sender exposes a socket;
                                                    // otherwise the websocket remains the only data
                                                    // path.
                                                    if (_signalingSender.UdtSocket != null)
                                                    {
                                                        _udtProxy = new UdtProxyChannel(_signalingSender.UdtSocket, bufferSize: _bufferSize);
                                                    }
                                                }
                                                _signaling_sem.Release();
                                            }
                                            catch (Exception ex)
                                            {
                                                _signaling_sem.Release();
                                                LogManager.Log(string.Format("ControlMessageHandler() -> Error occurs. {0}, {1}", ex, ex.StackTrace), LogManager.LogLevel.Exception);
                                            }

                                        }
                                        else
                                        {
                                            // Without local P2P info there is nothing to punch
                                            // with, so the sender is released.
                                            if (_signalingSender != null)
                                            {
                                                _signalingSender.Close("TextMessageHandler");
                                                _signalingSender = null;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    LogManager.Log(string.Format("DeviceAttributes - functionType:{0}, no p2p punch",
                                        _localDeviceInfo.functionType), LogManager.LogLevel.Always);
                                }
                            }
                            else
                            {
                                LogManager.Log("DeviceAttributes - StartIntroConnection fail", LogManager.LogLevel.Always);
                            }

                        }
                        // Runs for every DeviceAttributes message, even when its content was not
                        // an object, and then publishes ConnectionCheck.
                        if (_udtProxy != null)
                        {
                            LocalSocketType = (int)Socket_Type.Udt;
                        }
                        else
                        {
                            LocalSocketType = (int)Socket_Type.WebSocket;
                        }
                        if (LocalSocketType != (int)Socket_Type.Both)
                        {
                            TaskCurrentState = (int)Task_State.ConnectionCheck;
                            TaskStateChanged?.Invoke(this, EventArgs.Empty);
                        }
                    }
                    
                    //notify target start estanblish direct connection
                    else if (cmd == "startWebSocketSend")
                    {
                        // The peer fell back to the websocket: store its failure codes for the
                        // signaling report, drop the signaling sender and record WebSocket as the
                        // target.
                        JToken jtoken_peerMessage = peerMessage_jobj.Property("content").Value;
                        if (jtoken_peerMessage.Type == JTokenType.Object)
                        {
                            if (((JObject)jtoken_peerMessage).ContainsKey("failReason"))
                            {
                                // Casting the token to int throws for a non-integer value, which
                                // ends handling of this message.
                                _p2pTargetFailReason = (int)((JObject)jtoken_peerMessage).Property("failReason").Value;
                                LogManager.Log(string.Format("startWebSocketSend - failReason: {0}", _p2pTargetFailReason), LogManager.LogLevel.Always);
                            }
                            
                            if (((JObject)jtoken_peerMessage).ContainsKey("failWifiDirectReason"))
                            {
                                _wifiDirectTargetFailReason = (int)((JObject)jtoken_peerMessage).Property("failWifiDirectReason").Value;
                                LogManager.Log(string.Format("startWebSocketSend - failWifiDirectReason: {0}", _wifiDirectTargetFailReason), LogManager.LogLevel.Always);
                            }
                        }

                        if (_signalingSender != null)
                        {
                            _signalingSender.Close("TextMessageHandler");
                            _signalingSender = null;
                        }

                        TargetSocketType = (int)Socket_Type.WebSocket;
                        TaskCurrentState = (int)Task_State.ConnectionConfirm;
                        // If this side has already announced the same type, TaskSocketType is set
                        // here; this handler does not call Start itself.
                        if (_taskSendStart == TargetSocketType)
                        {
                            if (!IsStarting)
                            {
                                TaskSocketType = _taskSendStart;
                            }
                        }
                        TaskStateChanged?.Invoke(this, EventArgs.Empty);
                    }
                    else if (cmd == "startP2pSend")
                    {
                        // The peer will send over UDT; the matching works as for the websocket.
                        TargetSocketType = (int)Socket_Type.Udt;
                        TaskCurrentState = (int)Task_State.ConnectionConfirm;
                        if (_taskSendStart == TargetSocketType)
                        {
                            if (!IsStarting)
                            {
                                TaskSocketType = _taskSendStart;
                            }
                        }
                        TaskStateChanged?.Invoke(this, EventArgs.Empty);
                    }
                    else if (cmd == "startWiFiDirectSend")
                    {
                        // The peer will send over WiFi-Direct; the matching works as for the
                        // websocket.
                        TargetSocketType = (int)Socket_Type.WIFIDirect;
                        TaskCurrentState = (int)Task_State.ConnectionConfirm;
                        if (_taskSendStart == TargetSocketType)
                        {
                            if (!IsStarting)
                            {
                                TaskSocketType = _taskSendStart;
                            }
                        }
                        TaskStateChanged?.Invoke(this, EventArgs.Empty);
                    }
                }

            }
            catch (Exception ex)
            {
                LogManager.Log(string.Format("ControlMessageHandler() -> Error occurs. {0}, {1}", ex, ex.StackTrace), LogManager.LogLevel.Exception);
            }
        }

        /// <summary>
        /// Prepares the signaling sender under _signaling_sem and returns whether it is usable;
        /// without P2pInfo it returns false at once. An existing sender in Start or Create status
        /// is kept and its IsConnected returned. Any other existing sender, or a new one, runs
        /// Create and is closed and released if that fails.
        /// </summary>
        public bool CreateSignalingSender()
        {
            if (_p2pInfo == null)
                return false;

            bool rtnValue = false;
            try
            {
                _signaling_sem.Wait();
                if (_signalingSender != null)
                {
                    if (_signalingSender.Status == SignalingSender.SenderStatus.Start ||
                        _signalingSender.Status == SignalingSender.SenderStatus.Create)
                    {
                        bool isConnected = _signalingSender.IsConnected;
                        // Each return path releases the semaphore taken above.
                        _signaling_sem.Release();
                        return isConnected;
                    }
                }
                else
                {
                    _signalingSender = new SignalingSender();
                }

                // Create receives the reason collection, so its failure flags end up in the
                // reports.
                if (_signalingSender.Create(_p2pInfo, _p2pReasonCollection))
                {
                    rtnValue = true;
                }
                else
                {
                    LogManager.Log("SignalingSender create failed", LogManager.LogLevel.Critical);
                    rtnValue = false;

                    if (_signalingSender != null)
                    {
                        _signalingSender.Close("CreateSignalingSender");
                        _signalingSender = null;
                    }
                }
                _signaling_sem.Release();
            }
            catch (System.Exception ex)
            {
                LogManager.Log("SignalingSender create fatal exception occured: " + ex.Message, LogManager.LogLevel.Exception);
                // ORs in the FatalException bit, keeping any bits already set, and stores the
                // exception text.
                _p2pReasonCollection.Fail = (byte)(_p2pReasonCollection.Fail | (int)Signaling_Reason.FatalException);
                _p2pReasonCollection.Exception = ex.ToString();
                if (_signalingSender != null)
                {
                    _signalingSender.Close("CreateSignalingSender");
                    _signalingSender = null;
                }
                _signaling_sem.Release();
                rtnValue = false;
            }
            return rtnValue;
        }

        /// <summary>
        /// Sends this device's DeviceAttributes to the peer over the websocket, always as a Windows
        /// laptop. P2P details are added only with a known local IP and when the function is not
        /// WiFi-Direct only; WiFi-Direct details only with a nonzero port and the same function
        /// check. An exception is only logged.
        /// </summary>
        private async Task ExchangeDeviceInfo()
        {
            try
            {
                JObject content = new JObject();
                content.Add("deviceName", _localDeviceInfo.deviceName);
                content.Add("devicePlatform", (int)Platform_Type.PlatformTypeWindows);
                content.Add("deviceType", (int)Device_Type.DeviceTypeLaptop);
                content.Add("deviceId", _localDeviceInfo.deviceId);
                content.Add("modelName", _localDeviceInfo.deviceModel);

                // The secretKey travels in the message because the peer needs it to punch toward
                // this device.
                if (_p2pInfo != null && !String.IsNullOrEmpty(_p2pInfo.localIP) && _localDeviceInfo.functionType != (int)FunctionalityType.WiFiDirectOnly)
                {
                    JObject p2pInfo = new JObject();
                    p2pInfo.Add("natType", _p2pInfo.natType);
                    p2pInfo.Add("publicIP", _p2pInfo.publicIP);
                    p2pInfo.Add("publicPort", _p2pInfo.publicPort);
                    p2pInfo.Add("localIP", _p2pInfo.localIP);
                    p2pInfo.Add("localPort", _p2pInfo.localPort);
                    p2pInfo.Add("secretKey", _p2pInfo.secretKey);
                    p2pInfo.Add("niCount", _p2pInfo.niCount);
                    p2pInfo.Add("niType", _p2pInfo.niType);
                    content.Add("p2pInfo", p2pInfo);

                    // Marks, here and on the signaling sender, that this device's P2P details
                    // reached the peer.
                    P2pInfoUsed = true;
                    if (_signalingSender != null)
                        _signalingSender.P2pInfoUsed = true;
                }

                if (_localDeviceInfo.wifidirecTcpport != 0 && _localDeviceInfo.functionType != (int)FunctionalityType.WiFiDirectOnly)
                {
                    JObject wifiInfo = new JObject();
                    wifiInfo.Add("deviceName", _localDeviceInfo.wifidirecDevicename);
                    wifiInfo.Add("port", (int)_localDeviceInfo.wifidirecTcpport);
                    content.Add("wiFiDirectInfo", wifiInfo);
                }

                JObject deviceAttr = new JObject
                {
                    ["cmd"] = "DeviceAttributes",
                    ["content"] = content
                };
     
                if (GlobalVariable.isDebugLog)
                {
                    // The masking is applied to a deep copy, so the message sent below keeps the
                    // real secretKey.
                    JObject loggedDeviceAttr = (JObject)deviceAttr.DeepClone();
                    if (loggedDeviceAttr["content"]?["p2pInfo"] is JObject loggedP2pInfo)
                    {
                        loggedP2pInfo["secretKey"] = "***";
                    }
                    LogManager.Log("ExchangeDeviceInfo: " + loggedDeviceAttr.ToString(Formatting.None), LogManager.LogLevel.Critical);
                }
                await _proxy.SendMessageAsync(deviceAttr.ToString(Formatting.None));
            }
            catch (System.Exception ex)
            {
                LogManager.Log("Exception: " + ex.Message, LogManager.LogLevel.Always);
            }
        }

        /// <summary>
        /// Sends the signaling report through the native DisposableBind command, wrapping the
        /// report JSON with an endpoint URL built from _currentServerURL. The response is logged
        /// and then parsed, so a non-JSON reply is logged as an exception; no failure reaches the
        /// caller.
        /// </summary>
        private string SendSignalinginfo(string signalingInfoJson)
        {
            string responseBody = string.Empty;
            try
            {
                LogManager.Log("SendSignalinginfo: " + signalingInfoJson, LogManager.LogLevel.Always);

                // CmdUrl is the base URL plus the signaling info path, and DataContent holds the
                // report JSON as a string.
                JObject jObject = new JObject
                {
                    ["CmdUrl"] = (_currentServerURL + "/wscmd/signalinginfo"),
                    ["DataContent"] = signalingInfoJson
                };
                // A synchronous call, which is why Start runs the report on a pool thread.
                var response = DLLMethodManager.BRIVERIADisposableBindCMD((int)DLLMethodManager.DisposableBindCommand.Signalinginfo, jObject.ToString(Formatting.None));
                LogManager.Log("SendSignalinginfo [" + response + "]", LogManager.LogLevel.Always);

                JObject.Parse(response);
            }
            catch (System.Exception ex)
            {
                LogManager.Log("Exception: " + ex.ToString(), LogManager.LogLevel.Always);
            }

            return responseBody;
        }

    }
}
