/*
 * Sets up one reliable UDT connection to a peer over a UDP socket the caller supplies, after first
 * punching a hole through NAT on that same socket. Create stores the caller's local and public
 * endpoints from a P2pInfo and moves the status from Initial or Close to Create. Start reads the
 * peer's endpoints and runs UdpPunchTask: timers resend punch payloads every second while one
 * blocking ReceiveFrom waits up to 10 s. It then runs UdtTask, which races a UDT connect against a
 * UDT accept. Any failure goes through Close, which cancels work, stops the timers, closes the UDT
 * sockets and raises FailClosed when the status first turns to Close. Result flags build up in the
 * caller's ReasonCollection through bitwise OR.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Newtonsoft.Json.Linq;
using WebsocketConnection.Signaling.DataCollection;
using WebsocketConnection.Signaling.Security;


namespace WebsocketConnection.Signaling
{
    /// <summary>
    /// 主動向Signaling端提出請求的端
    /// </summary>
    internal class SignalingSender
    {
        /// <summary>
        /// Own LAN endpoint, built in Create from localIP/localPort; null when localIP is empty.
        /// Start needs it to be non-null.
        /// </summary>
        private IPEndPoint _localEndPoint;
        /// <summary>
        /// Own NAT-mapped endpoint from publicIP/publicPort; when null, UdpPunchTask sends to the
        /// peer's local endpoint only.
        /// </summary>
        private IPEndPoint _publicEndPoint;
        /// <summary>
        /// Peer endpoints are parsed in Start from the target P2pInfo; each is null when its IP
        /// text is empty.
        /// </summary>
        private IPEndPoint _serverPublicEndPoint;
        private IPEndPoint _serverLocalEndPoint;
        /// <summary>
        /// Holds the address of a first punch packet or UDT accept that matches neither peer
        /// endpoint. When useLocal is false it takes priority over _serverPublicEndPoint as the
        /// connect target and as ServerEndPoint. Create clears it so a reused sender starts fresh.
        /// </summary>
        private IPEndPoint _serverNewEndPoint;

        /// <summary>
        /// 與Signaling端建立socket連線
        /// </summary>
        private Socket _socket;

        /// <summary>
        /// 與Signaling端建立的UDT連線
        /// </summary>
        public Udt.Socket _udtConnectSocket;

        /// <summary>
        /// 與Signaling端連線中，Signaling端監聽其他端發起的UDT連線
        /// </summary>
        public Udt.Socket _udtAcceptSocket;
        /// <summary>
        /// Is bound to the same UDP socket as the connect socket and listens with a backlog of 1.
        /// It is closed after one accept, or when connect wins the race.
        /// </summary>
        private Udt.Socket _udtListenSocket;
        /// <summary>
        /// Durations in milliseconds, measured with Stopwatch in Start, of the last punch phase and
        /// the last UDT phase.
        /// </summary>
        public long _udpPunchTime { get; set; }
        public long _udtConnectTime { get; set; }

        /// <summary>
        /// Created in UdpPunchTask. Each tick sends the matching payload. ClosePunchTimer stops
        /// them once a UDT connection wins, and Close stops them as well.
        /// </summary>
        private System.Timers.Timer _localPunchTimer;
        /// <summary>
        /// JSON bytes holding this side's local IP and port as strings; the local timer sends them
        /// to the peer's local endpoint.
        /// </summary>
        private byte[] _localPunchData;

        /// <summary>
        /// Created only when both public endpoints are known. It sends the public payload to the
        /// peer's public endpoint.
        /// </summary>
        private System.Timers.Timer _publicPunchTimer;
        private byte[] _publicPunchData;

        /// <summary>
        /// Stored by Start. It sets which UDT socket UdtSocket prefers, and whether the accept side
        /// waits 1 s before listening.
        /// </summary>
        private bool _isSender;
        private bool _isPunched;
        /// <summary>
        /// True only when the first punch packet came from the peer's local endpoint. Start then
        /// runs UdtTask with useLocal, so the connect target and ServerEndPoint become the peer's
        /// local endpoint.
        /// </summary>
        private bool _isLocalPunched;
        /// <summary>
        /// Set when the UDT connection that wins came through the accept side.
        /// </summary>
        private bool _isAccepted;
        /// <summary>
        /// Lifecycle state, Initial → Create → Start, with Close reachable from any state. Create
        /// and Start each check it before doing anything.
        /// </summary>
        private SenderStatus _status;
        /// <summary>
        /// A new one is made in each Create and Close cancels it. Start checks it after punching so
        /// it can tell whether Close ran meanwhile.
        /// </summary>
        private CancellationTokenSource _signalingCTS;

        /// <summary>
        /// One value used in three places: the socket receive timeout for the punch, the UDT
        /// ReceiveTimeout, and the longest wait for UDT connect or accept.
        /// </summary>
        private int _receiveTimeout = 10000; //10 sec
        /// <summary>
        /// With a 10 s receive window, this means each timer sends about ten punch packets before
        /// the punch times out.
        /// </summary>
        private double _punchInterval = 1000; //1 sec

        /// <summary>
        /// 使用者所傳遞的socket已被使用, 是否在關閉時, 一併關閉
        /// </summary>
        public bool P2pInfoUsed { get; set; }
        /// <summary>
        /// Start sets it to true only after UdtTask succeeds; Close sets it back to false.
        /// </summary>
        public bool IsConnected
        {
            get => _IsConnected;
            private set
            {
                if (this._IsConnected != value)
                {
                    this._IsConnected = value;
                }
            }
        }
        private bool _IsConnected = false;

        /// <summary>
        /// 與Signaling服務端進行holepunch成功後的endpoint
        /// </summary>
        public IPEndPoint ServerEndPoint { get; private set; }
        public SenderStatus Status 
        { 
            get => _status; 
        }

        /// <summary>
        /// 是否與Signaling服務端建立Udp連線
        /// </summary>
        /// 
        public Socket Socket
        {
            // Gives the raw UDP socket only while the status is Start and IsConnected is true;
            // otherwise it returns null, including after Close.
            get
            {
                if (_status == SenderStatus.Start && IsConnected) return _socket;
                return null;
            }
        }

        /// <summary>
        /// 是否與Signaling服務端建立Udt連線
        /// </summary>
        public Udt.Socket UdtSocket
        {
            // Returns whichever UDT socket is in the Connected state, trying the two in an order
            // set by role. A sender tries the accepted socket first and a non-sender tries the
            // connect socket first, so if both connected, each role gets a fixed one. Returns null
            // when neither is connected or the sender isn't started.
            get
            {
                if (_status == SenderStatus.Start && IsConnected)
                {
                    if (_isSender)
                    {
                        if (_udtAcceptSocket != null && _udtAcceptSocket.State == Udt.SocketState.Connected)
                        {
                            return _udtAcceptSocket;
                        }
                        else if (_udtConnectSocket != null && _udtConnectSocket.State == Udt.SocketState.Connected)
                        {
                            return _udtConnectSocket;
                        }
                    }
                    else
                    {
                        if (_udtConnectSocket != null && _udtConnectSocket.State == Udt.SocketState.Connected)
                        {
                            return _udtConnectSocket;
                        }
                        else if (_udtAcceptSocket != null && _udtAcceptSocket.State == Udt.SocketState.Connected)
                        {
                            return _udtAcceptSocket;
                        }
                    }
                }
                return null;
            }
        }
        /// <summary>
        /// 目前汎用介面，包含Android、Unity<br />
        /// 取得公網地址若為失敗時<br />
        /// 皆會使用區域網路地址<br />
        /// 以確保可利用Holepunch的功能！<br />
        /// </summary> <summary>
        /// 初始化
        /// </summary>
        /// <param name="localInfo">P2pInfo類別物件, 若為已知的網路資訊可直接指定使用</param>
        /// <returns></returns>
        public bool Create(P2pInfo localInfo, ReasonCollection reasonCollection)
        {
            // Only Initial or Close may enter, so a sender can be built again after Close. From
            // Create or Start it returns false and changes nothing.
            if (_status != SenderStatus.Initial && _status != SenderStatus.Close)
            {
                //exception 物件狀態不對
                return false;
            }

            try
            {
                // A new token source is needed because a previous Close cancelled the old one and
                // it can't be reset.
                _signalingCTS = new CancellationTokenSource();
                _isLocalPunched = false;
                _serverNewEndPoint = null;

                // The caller's socket is used as given, never created here. Close disposes it only
                // when P2pInfoUsed is true.
                _socket = localInfo.socket;
                if (!string.IsNullOrEmpty(localInfo.localIP))
                {
                    // IPAddress.Parse throws on text that isn't an address. The catch below then
                    // sets ExceptionBit, stores the exception text and calls Close.
                    _localEndPoint = new IPEndPoint(IPAddress.Parse(localInfo.localIP), Convert.ToInt32(localInfo.localPort));
                    LogManager.Log("SignalingSender - Local endpoint: " + _localEndPoint.ToString(), LogManager.LogLevel.Critical);
                }
                else
                {
                    _localEndPoint = null;
                    LogManager.Log("SignalingSender - No local endpoint", LogManager.LogLevel.Critical);
                    // A missing local IP only adds a flag here. Create can still succeed on the
                    // public endpoint, but Start later rejects the sender with NotLocalIp.
                    reasonCollection.Fail |= ReasonFail.NotLocalIp;
                }


                if (!string.IsNullOrEmpty(localInfo.publicIP))
                {
                    _publicEndPoint = new IPEndPoint(IPAddress.Parse(localInfo.publicIP), Convert.ToInt32(localInfo.publicPort));
                    LogManager.Log("SignalingSender - Local Public Address: " + _publicEndPoint.ToString(), LogManager.LogLevel.Critical);

                }
                else
                {
                    _publicEndPoint = null;
                    LogManager.Log("SignalingSender - Stun server Error", LogManager.LogLevel.Critical);
                    reasonCollection.Fail |= ReasonFail.NotPublicIp;
                }

                // Create succeeds if at least one endpoint exists. For example, with an empty
                // publicIP and a valid localIP it returns true with NotPublicIp set. With both
                // empty it calls Close and returns false.
                if (_publicEndPoint != null)
                {
                    _status = SenderStatus.Create;
                    return true;
                }
                else if (_localEndPoint != null)
                {
                    LogManager.Log("SignalingSender - Use local endpoint to signaling", LogManager.LogLevel.Always);
                    _status = SenderStatus.Create;
                    return true;

                }
                else
                {
                    Close();
                    return false;
                }             
            }
            catch (Exception ex)
            {
                LogManager.Log("Exception: " + ex.Message + ", StackTrace: " + ex.StackTrace, LogManager.LogLevel.Exception);
                reasonCollection.Fail |= ReasonFail.ExceptionBit;
                reasonCollection.Exception = ex.ToString();
                Close();
                return false;
            }
        }

        /// <summary>
        /// 與Signaling服務端(receiver)進行p2p hole punch
        /// </summary>
        /// <param name="targetInfo">使用者要連線, 對方client端的P2pInfo</param>
        /// <returns></returns>
        public async Task<bool> Start(P2pInfo targetInfo, bool isSender, ReasonCollection reasonCollection)
        {
            // Runs only from Create. A second Start needs Close and then Create first.
            if (_status != SenderStatus.Create) return false;
            _isSender = isSender;

            LogManager.Log("SignalingSender - Start local and public task", LogManager.LogLevel.Always);
            // The punch and UDT steps block threads, so they run on a pool task.
            // ConfigureAwait(false) keeps the continuation off the caller's context.
            return await Task.Factory.StartNew(() =>
            {
                // No try/catch surrounds this task body, so a parse error in the peer's IP text
                // comes out of the awaited Start as an exception.
                _serverLocalEndPoint = !string.IsNullOrEmpty(targetInfo.localIP) ? new IPEndPoint(IPAddress.Parse(targetInfo.localIP), Convert.ToInt32(targetInfo.localPort)) : null;
                _serverPublicEndPoint = !string.IsNullOrEmpty(targetInfo.publicIP) ? new IPEndPoint(IPAddress.Parse(targetInfo.publicIP), Convert.ToInt32(targetInfo.publicPort)) : null;
                if (GlobalVariable.isDebugLog) LogManager.Log(string.Format("SignalingSender - serverLocalEndPoint:{0}, serverPublicEndPoint:{1}", _serverLocalEndPoint, _serverPublicEndPoint), LogManager.LogLevel.Critical);

                // Both local endpoints are required because UdpPunchTask always builds the local
                // payload and starts the local timer.
                if (_localEndPoint != null && _serverLocalEndPoint != null)
                {
                    LogManager.Log("SignalingSender - Start UdpPunchTask", LogManager.LogLevel.Critical);
                    Stopwatch stopWatch = Stopwatch.StartNew();
                    var punchResult = UdpPunchTask();
                    stopWatch.Stop();
                    _udpPunchTime = stopWatch.ElapsedMilliseconds;
                    LogManager.Log(string.Format("SignalingSender - UdpPunchTask time: {0} ms, result: {1}", stopWatch.ElapsedMilliseconds, punchResult), LogManager.LogLevel.Always);
                    // Close may run on another thread during the long punch wait. If it did, the
                    // token is cancelled and Start gives up. The extra Close call only logs,
                    // because the status is already Close.
                    if (_signalingCTS.Token.IsCancellationRequested)
                    {
                        LogManager.Log("SignalingSender - signalingCTS is cancelled", LogManager.LogLevel.Always);
                        Close();
                        return false;
                    }

                    if (punchResult)
                    {
                        // A punch answered from the peer's local address means both sides share a
                        // LAN, so UDT runs against the local endpoint.
                        if (_isLocalPunched)
                        {
                            LogManager.Log("SignalingSender - Use local endpoint to connect and accept", LogManager.LogLevel.Critical);
                            stopWatch = Stopwatch.StartNew();
                            var udtResult = UdtTask(punchResult, isSender, reasonCollection, true);
                            stopWatch.Stop();
                            _udtConnectTime = stopWatch.ElapsedMilliseconds;
                            LogManager.Log(string.Format("SignalingSender - local UdtTask time: {0} ms, result: {1}", stopWatch.ElapsedMilliseconds, udtResult), LogManager.LogLevel.Always);
                            if (udtResult)
                            {
                                IsConnected = true;
                                _status = SenderStatus.Start;
                                // LocalIp is added only on the local path. On the public path the
                                // flags come from UdtTask alone.
                                reasonCollection.Success |= ReasonSuccess.LocalIp;
                                return true;
                            }
                            else
                            {
                                //沒有連上
                                LogManager.Log("SignalingSender - Use local endpoint to connect and accept failed", LogManager.LogLevel.Critical);
                                reasonCollection.Fail |= ReasonFail.LocalIpFail;
                                Close();
                                return false;
                            }

                        }
                        else
                        {
                            LogManager.Log("SignalingSender - Use public endpoint to connect and accept", LogManager.LogLevel.Critical);
                            stopWatch = Stopwatch.StartNew();
                            var udtResult = UdtTask(punchResult, isSender, reasonCollection);
                            stopWatch.Stop();
                            _udtConnectTime = stopWatch.ElapsedMilliseconds;
                            LogManager.Log(string.Format("SignalingSender - public UdtTask time: {0} ms, result: {1}", stopWatch.ElapsedMilliseconds, udtResult), LogManager.LogLevel.Always);
                            if (udtResult)
                            {
                                IsConnected = true;
                                _status = SenderStatus.Start;
                                return true;
                            }
                            else
                            {
                                //沒有連上
                                LogManager.Log("SignalingSender - Use public endpoint to connect and accept failed", LogManager.LogLevel.Critical);
                                reasonCollection.Fail |= ReasonFail.LocalIpFail;
                                Close();
                                return false;
                            }
                        }
                    }
                    else
                    {
                        LogManager.Log("SignalingSender - UdpPunchTask failed", LogManager.LogLevel.Critical);
                        // No packet arrived within the receive timeout, or the receive failed;
                        // either way there is no mapping for UDT to use.
                        reasonCollection.Fail |= ReasonFail.PunchFail;
                        Close();
                        return false;
                    }
                }
                else
                {
                    LogManager.Log("SignalingSender - local endpoint is null", LogManager.LogLevel.Critical);
                    reasonCollection.Fail |= ReasonFail.NotLocalIp;
                    Close();
                    return false;
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// The lock serializes Close when the caller and the finalizer both call it.
        /// CallerMemberName puts the caller's name in the log. The token is cancelled first so that
        /// Start can see the close.
        /// </summary>
        public void Close([CallerMemberName] string memberName = "")
        {
            lock (_closeLock)
            {
                LogManager.Log("SignalingSender - member (" + memberName + ") calls this function close", LogManager.LogLevel.Always);
                _signalingCTS?.Cancel();

                // The timers are stopped before any socket closes, so their handlers stop sending
                // on the shared socket.
                if (_localPunchTimer != null)
                {
                    _localPunchTimer.Stop();
                    _localPunchTimer.Dispose();
                }

                if (_publicPunchTimer != null)
                {
                    _publicPunchTimer.Stop();
                    _publicPunchTimer.Dispose();
                }

                // The caller's socket is closed only if P2pInfoUsed says so; otherwise it stays
                // open for the caller.
                if (_socket != null && P2pInfoUsed)
                {
                    _socket.Close();
                    _socket.Dispose();
                }

                // UdtTask may already have closed these sockets without clearing the fields, so
                // errors here are logged and not thrown.
                try
                {
                    if (_udtAcceptSocket != null)
                    {
                        _udtAcceptSocket.Close();
                        _udtAcceptSocket.Dispose();
                    }

                    if (_udtListenSocket != null)
                    {
                        _udtListenSocket.Close();
                        _udtListenSocket.Dispose();
                    }

                    if (_udtConnectSocket != null)
                    {
                        _udtConnectSocket.Close();
                        _udtConnectSocket.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    LogManager.Log("Exception: " + ex.Message + ", StackTrace: " + ex.StackTrace, LogManager.LogLevel.Exception);
                }

                if(IsConnected) IsConnected = false;
                // FailClosed fires only when the status changes into Close. A second Close in a
                // row logs but raises nothing.
                if (_status != SenderStatus.Close)
                {
                    _status = SenderStatus.Close;
                    NotifyFailClosed();
                }
            }
        }

        /// <summary>
        /// Raised from inside Close while _closeLock is held, whether Close came from a failure
        /// path, the caller or the finalizer.
        /// </summary>
        public event EventHandler FailClosed;

        private void NotifyFailClosed()
        {
            FailClosed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// udp hole punch，透過server互相告知自己public ip、port，並且將自己的byte[]傳送給對方
        /// 只要收到對方傳來的資料，即代表hole punch已成功
        /// </summary>
        private bool UdpPunchTask()
        {
            // The public path is used only when both this side and the peer have a known public
            // endpoint; otherwise only the local timer runs.
            bool usePublic = false;
            if (_publicEndPoint != null && _serverPublicEndPoint != null)
            {
                usePublic = true;

                if (GlobalVariable.isDebugLog) LogManager.Log(string.Format("SignalingSender - publicEndPoint:{0}, serverPublicEndPoint:{1}", _publicEndPoint, _serverPublicEndPoint), LogManager.LogLevel.Critical);
            }
            // The endpoint text is split at ':' into an address and a port string. For IPv4 text,
            // the part before the colon is the IP and the part after it is the port.
            var localPunchData = new SignalingPunchData() { PublicIP = _localEndPoint.ToString().Split(':')[0], PublicPort = _localEndPoint.ToString().Split(':')[1] };
            _localPunchData = JsonSerializerRelay.ToJSONbin<SignalingPunchData>(localPunchData);

            if (usePublic)
            {
                var publicPunchData = new SignalingPunchData() { PublicIP = _publicEndPoint.ToString().Split(':')[0], PublicPort = _publicEndPoint.ToString().Split(':')[1] };
                _publicPunchData = JsonSerializerRelay.ToJSONbin<SignalingPunchData>(publicPunchData);
            }

            // Broadcast is turned on through both the property and the option before the timers
            // start sending on this socket.
            _socket.EnableBroadcast = true;
            _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
            _localPunchTimer = new System.Timers.Timer();
            _localPunchTimer.Interval = _punchInterval;
            // Removing the handler before adding it keeps exactly one subscription, so each tick
            // sends once.
            _localPunchTimer.Elapsed -= PunchLocalHandler;
            _localPunchTimer.Elapsed += PunchLocalHandler;
            _localPunchTimer.AutoReset = true;
            // System.Timers.Timer raises Elapsed on pool threads after the first interval. The
            // sends therefore go on while the ReceiveFrom below is blocking.
            _localPunchTimer.Enabled = true;

            if (usePublic)
            {
                _publicPunchTimer = new System.Timers.Timer();
                _publicPunchTimer.Interval = _punchInterval;
                _publicPunchTimer.Elapsed -= PunchHandler;
                _publicPunchTimer.Elapsed += PunchHandler;
                _publicPunchTimer.AutoReset = true;
                _publicPunchTimer.Enabled = true;
            }

            // If nothing arrives in 10 s, ReceiveFrom throws SocketException with TimedOut, and
            // the catch below handles it.
            _socket.ReceiveTimeout = _receiveTimeout;
            CancellationTokenSource receiveTimeoutSource = new CancellationTokenSource(_receiveTimeout);

            // ReceiveFrom overwrites this with the sender's address. That address, not the
            // payload, decides the outcome.
            EndPoint ep = new IPEndPoint(IPAddress.Any, 0);
            byte[] rev = new byte[1024];
            int length = 0;

            try
            {
                if (receiveTimeoutSource.Token.IsCancellationRequested)
                {
                    LogManager.Log("SignalingSender - cancellation has been requested, hole punch timeout", LogManager.LogLevel.Critical);
                    _isPunched = false;
                    receiveTimeoutSource.Dispose();
                    return _isPunched;
                }

                //檢查接收到自己送出的封包對象是不是自己連線的server(public、local)
                //若回傳的封包等於server的public為事前被告知，則回傳isPunched，表示holepunch成功
                length = _socket.ReceiveFrom(rev, ref ep);
                // Only one datagram is read. Whatever arrives first settles the punch, and its
                // content is not checked.
                LogManager.Log(string.Format("SignalingSender - receive {0} bytes from {1}", length, ep.ToString()), LogManager.LogLevel.Always);

                // The reply body is a fixed JSON object that doesn't depend on what was received;
                // it is sent straight back to ep.
                var login = new JObject
                {
                    ["name"] = "Computer7",
                    ["ID"] = "Robot007",
                    ["BATTERY"] = "2.7f"
                };
                var buf = JsonSerializerRelay.ToJSONbin<JObject>(login);
               _socket.SendTo(buf, ep); //收到馬上回傳接收到訊息, 一定要傳送回去, 否則NAT沒有開啟, 可能接收不到資料
                // Endpoints are compared in their address:port text form, peer public first and
                // then peer local. For example, if the peer's public port is known as 40000 but
                // the packet comes from port 40001, neither matches. That address is then saved in
                // _serverNewEndPoint and the punch still counts as a success.
                if (_serverPublicEndPoint != null && ep.ToString().Equals(_serverPublicEndPoint.ToString()))
                {
                    LogManager.Log("SignalingSender - public hole punch success", LogManager.LogLevel.Critical);
                    _isPunched = true;
                    return _isPunched;
                }
                else if (ep.ToString().Equals(_serverLocalEndPoint.ToString()))
                {
                    LogManager.Log("SignalingSender - local hole punch success", LogManager.LogLevel.Critical);
                    _isPunched = true;
                    _isLocalPunched = true;
                    return _isPunched;
                }
                else
                {
                    LogManager.Log("SignalingSender - received from others: " + ep.ToString(), LogManager.LogLevel.Critical);
                    // Rebuilds the endpoint from its text form so later UDT connect and
                    // ServerEndPoint use the address that actually answered.
                    _serverNewEndPoint = new IPEndPoint(IPAddress.Parse(ep.ToString().Split(':')[0]), Convert.ToInt32(ep.ToString().Split(':')[1]));
                    _isPunched = true;
                    return _isPunched;
                }

            }
            catch (SocketException se)
            {
                if (se.SocketErrorCode == SocketError.TimedOut)
                {
                    LogManager.Log("SignalingSender - ReceiveFrom occurs timeout exception", LogManager.LogLevel.Critical);
                }
                else
                {
                    LogManager.Log("SignalingSender - ReceiveFrom occurs other socket exception: " + se.ErrorCode.ToString() + "," + se.SocketErrorCode.ToString(), LogManager.LogLevel.Critical);
                }
                // A timeout or any other socket error returns false, and Start turns this into
                // PunchFail and Close.
                _isPunched = false;
                return _isPunched;
            }
            catch (Exception ex)
            {
                LogManager.Log("ReceiveFrom Exception: " + ex.Message + ", StackTrace: " + ex.StackTrace, LogManager.LogLevel.Exception);
                _isPunched = false;
                return _isPunched;
            }
            finally
            {
                // Runs on every return path, including early returns inside the try.
                receiveTimeoutSource.Dispose();
            }
        }

        /// <summary>
        /// UdtTask calls this once a UDT connection wins, so punch packets no longer go out on the
        /// socket UDT now shares.
        /// </summary>
        private void ClosePunchTimer()
        {
            if (_localPunchTimer != null)
            {
                _localPunchTimer.Stop();
                _localPunchTimer.Dispose();
            }

            if (_publicPunchTimer != null)
            {
                _publicPunchTimer.Stop();
                _publicPunchTimer.Dispose();
            }
        }

        /// <summary>
        /// Runs on each public timer tick. Exceptions are only logged, so a failed send doesn't
        /// stop later ticks.
        /// </summary>
        private void PunchHandler(Object source, ElapsedEventArgs e)
        {
            try
            {
                if (GlobalVariable.isDebugLog) LogManager.Log(string.Format("SignalingSender - punch public {0} bytes data", _publicPunchData.Length), LogManager.LogLevel.Always);
                _socket.SendTo(_publicPunchData, _serverPublicEndPoint);
            }
            catch (Exception ex)
            {
                LogManager.Log("Exception: " + ex.Message + ", StackTrace: " + ex.StackTrace, LogManager.LogLevel.Exception);
            }
        }

        /// <summary>
        /// This is the local counterpart; it sends _localPunchData to the peer's local endpoint on
        /// each tick.
        /// </summary>
        private void PunchLocalHandler(Object source, ElapsedEventArgs e)
        {
            try
            {
                if (GlobalVariable.isDebugLog) LogManager.Log(string.Format("SignalingSender - punch local {0} bytes data", _localPunchData.Length), LogManager.LogLevel.Always);
                _socket.SendTo(_localPunchData, _serverLocalEndPoint);
            }
            catch (Exception ex)
            {
                LogManager.Log("Exception: " + ex.Message + ", StackTrace: " + ex.StackTrace, LogManager.LogLevel.Exception);
            }
        }

        /// <summary>
        /// 經過hole punch的兩端開始建立udt連線
        /// 端與端的資訊交換, 透籍server
        /// stun服務是給拿到server端, 先試試, 看有能使用, 則連線這端可以對外的通訊端資訊
        /// udt socket會先關閉監聽udp的socket, 所以, 在 hole punch前需先把監聽udp的socket關掉
        /// </summary>
        /// <param name="punchResult"></param>
        /// <returns></returns>
        private bool UdtTask(bool punchResult, bool isSender, ReasonCollection reasonCollection, bool useLocal = false)
        {
            var connectTask = Task.Factory.StartNew(() =>
            {
                var stopWatch = Stopwatch.StartNew();
                var result = UdtConnectTask(useLocal);
                stopWatch.Stop();
                LogManager.Log(string.Format("SignalingSender - UdtConnectTask time: {0} ms, result: {1}", stopWatch.ElapsedMilliseconds, result), LogManager.LogLevel.Always);
                return result;
            });

            var acceptTask = Task.Factory.StartNew(() =>
            {
                //讓receiver服務器(_udtConnectSocket)有反應時間
                if (!isSender) Thread.Sleep(1000);
                var stopWatch = Stopwatch.StartNew();
                var result = UdtAcceptTask(useLocal);
                stopWatch.Stop();
                LogManager.Log(string.Format("SignalingSender - UdtAcceptTask time: {0} ms, result: {1}", stopWatch.ElapsedMilliseconds, result), LogManager.LogLevel.Always);
                return result;
            });

            // Blocks until either task ends. Index 0 is connectTask and index 1 is acceptTask.
            var doneTaskIndex = Task.WaitAny(connectTask, acceptTask);
            if (doneTaskIndex == 0)
            {
                //connectTask完成
                LogManager.Log(string.Format("SignalingSender - connectTask finish first, result: {0}", connectTask.Result), LogManager.LogLevel.Critical);
                if (connectTask.Result)
                {
                    //udt連接成功, 關閉accept task
                    LogManager.Log("SignalingSender - close acceptTask", LogManager.LogLevel.Critical);
                    ClosePunchTimer();
                    // Accept gets 1 s to finish. After that its sockets are closed so that a late
                    // accept can't leave an unexpected peer in _udtAcceptSocket.
                    if (!acceptTask.Wait(1000))
                    {
                        //accept task還在執行中, 強制關閉
                        //若未關閉, 有可能_udtAcceptSocket物件最後是非預期的客戶端
                        if (_udtAcceptSocket != null)
                        {
                            _udtAcceptSocket.Close();
                            _udtAcceptSocket.Dispose();
                        }

                        if (_udtListenSocket != null)
                        {
                            _udtListenSocket.Close();
                            _udtListenSocket.Dispose();
                        }
                    }
                    // Uses the same order as the connect target: the local endpoint when useLocal,
                    // else any recorded new endpoint, else the public endpoint.
                    ServerEndPoint = useLocal ? _serverLocalEndPoint : _serverNewEndPoint != null ? _serverNewEndPoint : _serverPublicEndPoint;
                    if (punchResult)
                    {
                        // hole punch成功, udt連線成功
                        reasonCollection.Success |= ReasonSuccess.ConnectPunch;
                    }
                    else
                    {
                        // hole punch失敗, udt連線成功
                        reasonCollection.Success |= ReasonSuccess.ConnectNotPunch;
                    }

                    return true;
                }
                else
                {
                    // udt connect失敗, 等待accept成功
                    LogManager.Log("SignalingSender - udt connect failed, wait accept result", LogManager.LogLevel.Critical);
                    // The failed connect socket is closed before waiting, so only the accept side
                    // stays bound to the UDP socket.
                    if (_udtConnectSocket != null)
                    {
                        _udtConnectSocket.Close();
                        _udtConnectSocket.Dispose();
                    }
                    // Waits with no limit of its own. It ends within about _receiveTimeout because
                    // UdtAcceptTask limits its own wait by that value.
                    acceptTask.Wait();
                    if (acceptTask.Result)
                    {
                        //接受endpoint是public還是其他, 關掉punch connection
                        ClosePunchTimer();
                        ServerEndPoint = useLocal ? _serverLocalEndPoint : _serverNewEndPoint != null ? _serverNewEndPoint : _serverPublicEndPoint;
                        _isAccepted = true;
                        if (punchResult)
                        {
                            // hole punch成功, udt連線失敗, udt 接收成功
                            reasonCollection.Success |= ReasonSuccess.AcceptPunch;
                        }
                        else
                        {
                            // hole punch失敗, udt連線失敗, udt 接收成功
                            reasonCollection.Success |= ReasonSuccess.AcceptNotPunch;
                        }

                        return true;
                    }
                    else
                    {
                        //udt兩端皆連線失敗
                        LogManager.Log("SignalingSender - udt accept failed", LogManager.LogLevel.Critical);
                        return false;
                    }

                }
            }
            else
            {
                //acceptTask完成 (listen完成, 也就是receiver完成)
                LogManager.Log(string.Format("SignalingSender - acceptTask finish first, result: {0}", acceptTask.Result), LogManager.LogLevel.Critical);
                if (acceptTask.Result)
                {
                    //listen成功, 關閉 connect task
                    LogManager.Log("SignalingSender - close connectTask", LogManager.LogLevel.Critical);
                    ClosePunchTimer();
                    // Connect gets 1 s to finish. If it is still running, its socket is closed so
                    // the accepted connection is the only one on the UDP socket.
                    if (!connectTask.Wait(1000))
                    {
                        if (_udtConnectSocket != null)
                        {
                            _udtConnectSocket.Close();
                            _udtConnectSocket.Dispose();
                        }
                    }
                    ServerEndPoint = useLocal ? _serverLocalEndPoint : _serverNewEndPoint != null ? _serverNewEndPoint : _serverPublicEndPoint;
                    _isAccepted = true;

                    if (punchResult)
                    {
                        // hole punch成功, udt 接受成功
                        reasonCollection.Success |= ReasonSuccess.AcceptPunch;

                    }
                    else
                    {
                        // hole punch失敗, udt 接受成功
                        reasonCollection.Success |= ReasonSuccess.AcceptNotPunch;
                    }

                    return true;
                }
                else
                {
                    //凡 acceptTask失敗, 等待connectTask
                    LogManager.Log("SignalingSender - udt accept failed, wait connect result", LogManager.LogLevel.Critical);
                    // Both the accepted socket and the listener are closed before waiting on the
                    // connect side.
                    if (_udtAcceptSocket != null)
                    {
                        _udtAcceptSocket.Close();
                        _udtAcceptSocket.Dispose();
                    }

                    if (_udtListenSocket != null)
                    {
                        _udtListenSocket.Close();
                        _udtListenSocket.Dispose();
                    }

                    // This wait is limited by the _receiveTimeout that UdtConnectTask applies to
                    // itself.
                    connectTask.Wait();
                    if (connectTask.Result)
                    {
                        //connect 完成, udt連線成功
                        ClosePunchTimer();
                        ServerEndPoint = useLocal ? _serverLocalEndPoint : _serverNewEndPoint != null ? _serverNewEndPoint : _serverPublicEndPoint;

                        if (punchResult)
                        {
                            // hole punch成功, 連線成功, 接受失敗
                            reasonCollection.Success |= ReasonSuccess.ConnectPunch;

                        }
                        else
                        {
                            // hole punch失敗, 連線成功, 接受失敗
                            reasonCollection.Success |= ReasonSuccess.ConnectNotPunch;
                        }

                        return true;
                    }
                    else
                    {
                        LogManager.Log("SignalingSender - udt connect failed", LogManager.LogLevel.Critical);
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// udt的connect端, 是連線到Sender端開啟的一個通訊埠
        /// 使用_udtConnectSocket物件進行連線
        /// </summary>
        /// <param name="useLocal">是否使用local ip比對</param>
        /// <returns></returns>
        private bool UdtConnectTask(bool useLocal)
        {   
            try
            {
                _udtConnectSocket = new Udt.Socket(AddressFamily.InterNetwork, SocketType.Stream);
                _udtConnectSocket.ReceiveTimeout = _receiveTimeout;
                // LingerOption(false, 0) turns lingering off, so Close returns without waiting for
                // unsent data.
                _udtConnectSocket.LingerState = new LingerOption(false, 0);
                _udtConnectSocket.Bind(_socket);

                var udtConnectResult = Task.Factory.StartNew(() =>
                {
                    try
                    {
                        //擇一, 若有public, 則使用public, 沒有使用local (用local是連接server (c) 同一個區網)
                        _udtConnectSocket.Connect(useLocal ? _serverLocalEndPoint : _serverNewEndPoint != null ? _serverNewEndPoint : _serverPublicEndPoint);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        LogManager.Log("Connect Exception: " + ex.Message + ", StackTrace: " + ex.StackTrace, LogManager.LogLevel.Exception);
                        return false;
                    }
                });

                // A finished task that returned false gives failure; a task still running after
                // the timeout also gives failure.
                if (udtConnectResult.Wait(_receiveTimeout))
                {
                    if (!udtConnectResult.Result)
                    {
                        return false;
                    }
                }
                else
                {
                    LogManager.Log("SignalingSender - udt connect timeout", LogManager.LogLevel.Critical);
                    return false;
                }

                LogManager.Log("SignalingSender - udt connect success", LogManager.LogLevel.Always);
                return true;
            }
            catch (Exception ex)
            {
                LogManager.Log("Exception: " + ex.Message + ", StackTrace: " + ex.StackTrace, LogManager.LogLevel.Exception);
                return false;
            }
        }

        /// <summary>
        /// 建立UDT listen socket，accept對方request connect udt socket的socket
        /// </summary>
        /// <param name="useLocal"></param>
        /// <returns></returns>
        private bool UdtAcceptTask(bool useLocal)
        {
            try
            {
                _udtListenSocket = new Udt.Socket(AddressFamily.InterNetwork, SocketType.Stream);
                _udtListenSocket.ReceiveTimeout = _receiveTimeout;
                _udtListenSocket.LingerState = new LingerOption(false, 0);
                _udtListenSocket.Bind(_socket);

                //udt啟用socket監聽
                _udtListenSocket.Listen(1);
                var udtAcceptResult = Task.Factory.StartNew(() =>
                {
                    try
                    {
                        _udtAcceptSocket = _udtListenSocket.Accept();
                        // The accepted socket is a new object from Accept, so linger is turned off
                        // on it separately from the listener.
                        _udtAcceptSocket.LingerState = new LingerOption(false, 0);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        LogManager.Log("Accept Exception: " + ex.Message + ", StackTrace: " + ex.StackTrace, LogManager.LogLevel.Exception);
                        return false;
                    }
                });

                //等待對方連上來
                if (udtAcceptResult.Wait(_receiveTimeout))
                {
                    if (!udtAcceptResult.Result)
                    {
                        return false;
                    }
                }
                else
                {
                    LogManager.Log("SignalingSender - udt accept timeout", LogManager.LogLevel.Critical);
                    return false;
                }

                // Only one peer is expected, so the listener is released once its single
                // connection is accepted.
                _udtListenSocket.Close();
                _udtListenSocket.Dispose();

                // Public is checked before local, as in UdpPunchTask, and the comparison uses the
                // address:port text form.
                if (_serverPublicEndPoint != null && _udtAcceptSocket.RemoteEndPoint.ToString().Equals(_serverPublicEndPoint.ToString()))
                {
                    LogManager.Log("SignalingSender - pubic udt accept success", LogManager.LogLevel.Always);
                }
                else if (_udtAcceptSocket.RemoteEndPoint.ToString().Equals(_serverLocalEndPoint.ToString()))
                {
                    LogManager.Log("SignalingSender - local udt accept success", LogManager.LogLevel.Always);
                }
                else
                {
                    LogManager.Log("SignalingSender - udt accept success from others: " + _udtAcceptSocket.RemoteEndPoint.ToString(), LogManager.LogLevel.Critical);
                    _serverNewEndPoint = _udtAcceptSocket.RemoteEndPoint;
                }
                return true;
            }
            catch (Exception ex)
            {
                LogManager.Log("Exception: " + ex.Message + ", StackTrace: " + ex.StackTrace, LogManager.LogLevel.Exception);
                return false;
            }
        }

        /// <summary>
        /// Create moves Initial or Close to Create; a successful Start moves Create to Start; Close
        /// moves any state to Close.
        /// </summary>
        public enum SenderStatus
        {
            Initial,
            Create,
            Start,
            Close,
        }

        /// <summary>
        /// The finalizer goes through the same locked Close, so FailClosed can still fire from the
        /// finalizer thread if the sender was never closed. It then disposes the last token source.
        /// </summary>
        ~SignalingSender()
        {
            Close();
            _signalingCTS?.Dispose();
        }

        #region member
        /// <summary>
        /// Used only by Close to serialize shutdown among threads.
        /// </summary>
        private readonly object _closeLock = new object();
        #endregion
    }
}
