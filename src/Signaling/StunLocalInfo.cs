/*
 * Finds out how this host appears on the network before peer-to-peer setup. Create resolves the
 * STUN server name to an IPv4 address and calls CreateStunInfo. That method binds one UDP socket,
 * records the local address and interface details, and asks the server for the public mapping
 * through GetMappedPublicEP and DoTransaction. On success the socket and addresses are packed into
 * a P2pInfo that GetP2pInfo returns; otherwise GetP2pInfo gives null. Close and the finalizer
 * release the socket, but the finalizer leaves it open once a P2pInfo exists.
 */
using LumiSoft.Net.STUN.Message;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using static WebsocketConnection.Signaling.NetworkInformation;

namespace WebsocketConnection.Signaling
{
    class StunLocalInfo
    {
        /// <summary>
        /// Set only by Create: a filled P2pInfo on success and null on every failure path.
        /// </summary>
        private P2pInfo _localP2pInfo;

        private Socket _socket;
        private IPEndPoint _stunEndPoint;
        private IPEndPoint _publicEndPoint;
        private IPEndPoint _localEndPoint;
        /// <summary>
        /// Stays None because CreateStunInfo resets it on each attempt, so P2pInfo reports the NAT
        /// type as 255.
        /// </summary>
        private STUN_NatType _natType = STUN_NatType.None;
        private NetworkInterfaceType _niType = NetworkInterfaceType.Unknown;
        /// <summary>
        /// CreateStunInfo casts the interface count to a byte, so counts above 255 wrap.
        /// </summary>
        private byte _niCount;

        /// <summary>
        /// Returns true only when CreateStunInfo succeeds; a null or empty name, a name with no
        /// IPv4 address, or any exception leaves the P2pInfo null and returns false.
        /// </summary>
        public async Task<bool> Create(string stunUrl)
        {
            try
            {
                if (string.IsNullOrEmpty(stunUrl))
                {
                    LogManager.Log("StunLocalInfo - Stun Server is null", LogManager.LogLevel.Critical);
                    _localP2pInfo = null;
                    return false;
                }
                var hostIP = Dns.GetHostAddresses(stunUrl);
                // First throws when the name resolves to no IPv4 address; the catch below logs it
                // and Create returns false.
                string host = hostIP.First(ip => ip.AddressFamily == AddressFamily.InterNetwork).ToString();
                // The port is fixed at 3478, the standard STUN port.
                if (await CreateStunInfo(host, "3478").ConfigureAwait(false))
                {
                    // Addresses and ports are split on ':' from the printed IPv4 endpoint, so an
                    // endpoint that prints as its address followed by ':5000' gives that address
                    // and port 5000. A missing endpoint gives an empty string and port 0, which
                    // happens on the public side when STUN failed but a local address was found.
                    _localP2pInfo = new P2pInfo()
                    {
                        socket = _socket,
                        natType = (byte)_natType,
                        publicIP = _publicEndPoint != null ? _publicEndPoint.ToString().Split(':')[0] : string.Empty,
                        publicPort = _publicEndPoint != null ? Int32.Parse(_publicEndPoint.ToString().Split(':')[1]) : 0,
                        localIP = _localEndPoint != null ? _localEndPoint.ToString().Split(':')[0] : string.Empty,
                        localPort = _localEndPoint != null ? Int32.Parse(_localEndPoint.ToString().Split(':')[1]) : 0,
                        niCount = _niCount,
                        niType = (int)_niType
                    };
                    return true;
                }
                else
                {
                    LogManager.Log("StunLocalInfo - Create failed", LogManager.LogLevel.Critical);
                    _localP2pInfo = null;
                }
            }
            catch (Exception e)
            {
                LogManager.Log("Exception: " + e.Message + ", StackTrace: " + e.StackTrace, LogManager.LogLevel.Exception);
                _localP2pInfo = null;
            }
            return false;
        }

        /// <summary>
        /// Returns true when a public endpoint was learned, or when STUN failed but a local
        /// endpoint exists; it closes the socket and returns false when both are missing or
        /// anything throws.
        /// </summary>
        public async Task<bool> CreateStunInfo(string stunServerHost, string stunServerPort)
        {
            try
            {
                _stunEndPoint = new IPEndPoint(IPAddress.Parse(stunServerHost), Convert.ToInt32(stunServerPort));
                _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // Port 0 lets the operating system choose a free port; this same socket queries
                // STUN and is then placed in the P2pInfo, so the public mapping applies to this
                // port.
                _socket.Bind(new IPEndPoint(IPAddress.Any, 0));

                // Only the first returned address is used, paired with the port the socket was
                // bound to.
                var ipc = GetLocalAddress(stunServerHost);
                if (ipc.Count > 0)
                    _localEndPoint = new IPEndPoint(ipc[0], Convert.ToInt32(_socket.LocalEndPoint.ToString().Split(':')[1]));
                else
                {
                    LogManager.Log("StunLocalInfo - No local endpoint", LogManager.LogLevel.Critical);
                    _localEndPoint = null;
                }

                _niCount = (byte)GetNetworkInterfaceCount();
                try
                {
                    // Failing to find the best interface is only logged; the type then keeps its
                    // previous value, which starts as Unknown.
                    _niType = GetBestInterface(stunServerHost).NetworkInterfaceType;
                }
                catch (Exception e)
                {
                    LogManager.Log("Exception: " + e.Message + ", StackTrace: " + e.StackTrace, LogManager.LogLevel.Exception);
                }

                // The blocking STUN calls run on a separate task so they do not hold the awaiting
                // caller's thread, and ConfigureAwait(false) resumes without the captured context.
                await Task.Factory.StartNew(() =>
                {
                    // The loop makes at most three attempts and stops at the first mapped address.
                    // Each attempt takes about 1000 ms of transaction plus 200 ms of draining, so
                    // an unreachable server costs roughly 3.6 s. An IOException from
                    // GetMappedPublicEP ends the loop at once and reaches the outer catch.
                    int retry = 0;
                    do
                    {
                        var sw = Stopwatch.StartNew();
                        _publicEndPoint = GetMappedPublicEP(stunServerHost, Convert.ToInt32(stunServerPort), _socket);
                        _natType = STUN_NatType.None;  // Disable to get NAT type.
                        sw.Stop();
                        LogManager.Log($"StunLocalInfo - Stun query time: {sw.ElapsedMilliseconds} ms", LogManager.LogLevel.Always);
                        retry++;
                    } while (retry < 3 && _publicEndPoint == null);
                }).ConfigureAwait(false);

                if (_publicEndPoint != null)
                {
                    return true;
                }
                else
                {
                    LogManager.Log("StunLocalInfo - Stun server Error", LogManager.LogLevel.Critical);
                    // Without a public address the host can still be reached on the local network,
                    // so a local endpoint alone counts as success.
                    if (_localEndPoint != null)
                    {
                        return true;
                    }
                    else
                    {
                        Close(nameof(CreateStunInfo));
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.Log("Exception: " + e.Message + ", StackTrace: " + e.StackTrace, LogManager.LogLevel.Exception);
                Close(nameof(CreateStunInfo));
                return false;
            }
        }

        /// <summary>
        /// Sends a binding request and returns the mapped address from the response, or null when
        /// no matching response arrives within 1000 ms; invalid arguments throw before sending, and
        /// any exception during the transaction comes out as IOException.
        /// </summary>
        public static IPEndPoint GetMappedPublicEP(string stunServer, int port, Socket socket)
        {
            if (stunServer == null)
            {
                throw new ArgumentNullException("stunServer");
            }

            if (stunServer == "")
            {
                throw new ArgumentException("Argument 'stunServer' value must be specified.");
            }

            if (port < 1)
            {
                throw new ArgumentException("Invalid argument 'port' value.");
            }

            if (socket == null)
            {
                throw new ArgumentNullException("socket");
            }

            if (socket.ProtocolType != ProtocolType.Udp)
            {
                throw new ArgumentException("Socket must be UDP socket !");
            }

            // Uses the first resolved address; when given an IP literal, as CreateStunInfo passes,
            // resolution returns that same address.
            IPEndPoint remoteEP = new IPEndPoint(Dns.GetHostAddresses(stunServer)[0], port);
            try
            {
                STUN_Message response = DoTransaction(
                    new STUN_Message { Type = STUN_MessageType.BindingRequest },
                    socket,
                    remoteEP,
                    1000);
                if (response == null)
                {
                    LogManager.Log("Failed to STUN public IP address. STUN server name is invalid or firewall blocks STUN.", LogManager.LogLevel.Always);
                    return null;
                }

                return response.MappedAddress;
            }
            catch
            {
                // Replaces any exception from the transaction with this IOException, so the
                // original cause is not passed on.
                throw new IOException("Failed to STUN public IP address. STUN server name is invalid or firewall blocks STUN.");
            }
            finally
            {
                // Clear receive socket buffer, otherwise next receive may return old data.

                DateTime timeout = DateTime.Now;
                // Reads and discards every datagram that arrives during the next 200 ms, so late
                // or repeated replies are not parsed by the next transaction; this also runs after
                // a successful return.
                while (timeout.AddMilliseconds(200) > DateTime.Now)
                {
                    if (socket.Poll(1, SelectMode.SelectRead))
                    {
                        byte[] buffer = new byte[512];
                        socket.Receive(buffer);
                    }
                }
            }
        }

        /// <summary>
        /// Repeats send-then-wait until timeout ms have passed. Each round resends the request and
        /// waits up to 500 ms for data, so with 1000 ms and no traffic there are about two sends.
        /// Only a response whose transaction ID equals the request's is returned; other packets and
        /// any socket or parse errors are ignored and the loop continues, ending in null.
        /// </summary>
        private static STUN_Message DoTransaction(STUN_Message request, Socket socket, IPEndPoint remoteEndPoint, int timeout)
        {
            byte[] requestBytes = request.ToByteData();

            DateTime receiveTimeout = DateTime.Now;
            while (receiveTimeout.AddMilliseconds(timeout) > DateTime.Now)
            {
                try
                {
                    // Send request
                    socket.SendTo(requestBytes, remoteEndPoint);

                    // Receive response
                    if (socket.Poll(500000, SelectMode.SelectRead))
                    {
                        byte[] receiveBuffer = new byte[512];
                        socket.Receive(receiveBuffer);

                        STUN_Message msg = new STUN_Message();
                        msg.Parse(receiveBuffer);

                        // Check that transaction ID matches or not interested in it.
                        if (LumiSoft.Net.Net_Utils.CompareArray(request.TransactionID, msg.TransactionID))
                        {
                            return msg;
                        }
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Null before Create runs and after a failed Create.
        /// </summary>
        public P2pInfo GetP2pInfo()
        {
            return _localP2pInfo;
        }

        #region CloseMethodWithCaller

        private readonly object _closeLock = new object();

        /// <summary>
        /// Closes the socket under a lock so that calls from other code and from the finalizer do
        /// not interleave.
        /// </summary>
        public void Close([CallerMemberName] string memberName = "")
        {
            lock (_closeLock)
            {
                if (_socket != null)
                {
                    _socket.Close();
                    _socket.Dispose();
                }
            }
        }

        #endregion

        /// <summary>
        /// Closes the socket only when no P2pInfo exists, meaning Create failed or never ran.
        /// </summary>
        ~StunLocalInfo()
        {
            // The socket handed out in the P2pInfo belongs to whoever holds that P2pInfo.
            if (_localP2pInfo == null)
                Close(nameof(Finalize));
        }
    }
}
