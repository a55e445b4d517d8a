// Stand-in for the UDT library's .NET wrapper (namespace Udt), which no package registry serves.
// It carries reliable, ordered byte streams over the UDP socket that a Udt.Socket is bound to:
// every Udt.Socket bound to one UDP socket shares it, a connection is opened by a handshake,
// and each data packet is sent again until the other end acknowledges it.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Udt
{
    public enum SocketState
    {
        Initial,
        Open,
        Listening,
        Connecting,
        Connected,
        Closed
    }

    public class Socket : IDisposable
    {
        private const byte Syn = 1, SynAck = 2, Data = 3, Ack = 4, Fin = 5;
        private const int HeaderLength = 11, MaxPayload = 1400, RetryMs = 100;
        private static readonly Random Ids = new Random();

        private Mux _mux;
        private int _id;
        private bool _isInitiator;
        private int _sendSeq, _ackedSeq = -1, _expectedSeq;
        private readonly Queue<byte[]> _received = new Queue<byte[]>();
        private byte[] _current;
        private int _currentOffset;
        private readonly Queue<Socket> _pending = new Queue<Socket>();
        private readonly object _lock = new object();
        private readonly object _sendLock = new object();

        public SocketState State { get; private set; } = SocketState.Initial;
        public IPEndPoint RemoteEndPoint { get; private set; }

        /// <summary>
        /// Bounds Connect and Accept, in milliseconds; 0 waits without end.
        /// </summary>
        public int ReceiveTimeout { get; set; }
        /// <summary>
        /// Stored but never used by this stub, so Close does not linger; in UDT it sets the linger
        /// option applied when the socket closes.
        /// </summary>
        public LingerOption LingerState { get; set; }

        /// <summary>
        /// Both arguments are ignored and every socket acts as a byte stream; the UDT library
        /// creates a socket of the given family and type, where SocketType.Dgram gives message
        /// mode.
        /// </summary>
        public Socket(AddressFamily addressFamily, SocketType socketType)
        {
        }

        /// <summary>
        /// Uses the bound UDP socket for this UDT socket's traffic.
        /// </summary>
        public void Bind(System.Net.Sockets.Socket udpSocket)
        {
            _mux = Mux.For(udpSocket);
            State = SocketState.Open;
        }

        /// <summary>
        /// The backlog is ignored and pending connections queue without limit, unlike UDT, where
        /// listen's backlog caps them.
        /// </summary>
        public void Listen(int backlog)
        {
            State = SocketState.Listening;
            _mux.Listener = this;
        }

        public Socket Accept()
        {
            lock (_lock)
            {
                DateTime end = Deadline();
                while (_pending.Count == 0)
                {
                    if (State != SocketState.Listening)
                        throw new SocketException((int)SocketError.Interrupted);
                    if (!WaitUntil(end))
                        throw new SocketException((int)SocketError.TimedOut);
                }
                return _pending.Dequeue();
            }
        }

        public void Connect(IPEndPoint remoteEndPoint)
        {
            lock (Ids)
                _id = Ids.Next(1, int.MaxValue);
            _isInitiator = true;
            RemoteEndPoint = remoteEndPoint;
            State = SocketState.Connecting;
            _mux.Register(this);

            lock (_lock)
            {
                DateTime end = Deadline();
                while (State == SocketState.Connecting)
                {
                    _mux.SendPacket(this, Syn, 0, null, 0, 0);
                    if (!WaitUntil(DateTime.Now.AddMilliseconds(RetryMs)) && DateTime.Now > end)
                        break;
                }
                if (State != SocketState.Connected)
                {
                    State = SocketState.Closed;
                    throw new SocketException((int)SocketError.TimedOut);
                }
            }
        }

        /// <summary>
        /// This stub sends one packet at a time and waits up to 10 seconds for its ack, unlike UDT,
        /// which keeps a window of packets in flight under congestion control.
        /// </summary>
        public int Send(byte[] buffer, int offset, int size)
        {
            lock (_sendLock)
            {
                for (int sent = 0; sent < size; )
                {
                    int n = Math.Min(MaxPayload, size - sent);
                    int seq = _sendSeq++;
                    lock (_lock)
                    {
                        DateTime end = DateTime.Now.AddSeconds(10);
                        while (_ackedSeq < seq)
                        {
                            if (State != SocketState.Connected)
                                throw new SocketException((int)SocketError.NotConnected);
                            if (DateTime.Now > end)
                                throw new SocketException((int)SocketError.TimedOut);
                            _mux.SendPacket(this, Data, seq, buffer, offset + sent, n);
                            WaitUntil(DateTime.Now.AddMilliseconds(RetryMs));
                        }
                    }
                    sent += n;
                }
                return size;
            }
        }

        /// <summary>
        /// Waits for data; returns 0 once the connection is closed and all its data was read.
        /// </summary>
        public int Receive(byte[] buffer, int offset, int size)
        {
            // Unlike UDT, where ReceiveTimeout bounds a receive, this stub's Receive waits without
            // limit until data or a close arrives.
            lock (_lock)
            {
                while (_current == null)
                {
                    if (_received.Count > 0)
                    {
                        _current = _received.Dequeue();
                        _currentOffset = 0;
                    }
                    else if (State != SocketState.Connected)
                        return 0;
                    else
                        Monitor.Wait(_lock);
                }
                int n = Math.Min(size, _current.Length - _currentOffset);
                Buffer.BlockCopy(_current, _currentOffset, buffer, offset, n);
                _currentOffset += n;
                if (_currentOffset == _current.Length)
                    _current = null;
                return n;
            }
        }

        public void Close()
        {
            lock (_lock)
            {
                if (State == SocketState.Connected)
                    _mux.SendPacket(this, Fin, 0, null, 0, 0);
                if (State != SocketState.Closed && _mux != null)
                    _mux.Unregister(this);
                if (_mux != null && _mux.Listener == this)
                    _mux.Listener = null;
                State = SocketState.Closed;
                Monitor.PulseAll(_lock);
            }
        }

        public void Dispose()
        {
            Close();
        }

        private DateTime Deadline()
        {
            return ReceiveTimeout > 0 ? DateTime.Now.AddMilliseconds(ReceiveTimeout) : DateTime.MaxValue;
        }

        private bool WaitUntil(DateTime end)
        {
            TimeSpan left = end - DateTime.Now;
            if (left <= TimeSpan.Zero)
                return false;
            return Monitor.Wait(_lock, left > TimeSpan.FromHours(1) ? TimeSpan.FromHours(1) : left);
        }

        private string Key => Mux.Key(RemoteEndPoint, _id, _isInitiator);

        /// <summary>
        /// Handles one packet addressed to this socket; called by the mux's receive thread.
        /// </summary>
        private void OnPacket(byte type, int seq, byte[] packet, int length)
        {
            lock (_lock)
            {
                switch (type)
                {
                    case Syn:
                        _mux.SendPacket(this, SynAck, 0, null, 0, 0);
                        break;
                    case SynAck:
                        if (State == SocketState.Connecting)
                            State = SocketState.Connected;
                        break;
                    case Data:
                        // Packets that arrive out of order are dropped and left to the sender's
                        // retries, unlike UDT, which buffers them until the gap is filled.
                        if (seq == _expectedSeq)
                        {
                            byte[] chunk = new byte[length - HeaderLength];
                            Buffer.BlockCopy(packet, HeaderLength, chunk, 0, chunk.Length);
                            if (chunk.Length > 0)
                                _received.Enqueue(chunk);
                            _expectedSeq++;
                        }
                        if (seq < _expectedSeq)
                            _mux.SendPacket(this, Ack, seq, null, 0, 0);
                        break;
                    case Ack:
                        if (seq > _ackedSeq)
                            _ackedSeq = seq;
                        break;
                    case Fin:
                        if (State == SocketState.Connected)
                            State = SocketState.Closed;
                        _mux.Unregister(this);
                        break;
                }
                Monitor.PulseAll(_lock);
            }
        }

        private void OnSyn(IPEndPoint from, int id)
        {
            var accepted = new Socket(AddressFamily.InterNetwork, SocketType.Stream)
            {
                _mux = _mux,
                _id = id,
                RemoteEndPoint = from,
                State = SocketState.Connected
            };
            lock (_lock)
            {
                if (State != SocketState.Listening)
                    return;
                _mux.Register(accepted);
                _pending.Enqueue(accepted);
                Monitor.PulseAll(_lock);
            }
            _mux.SendPacket(accepted, SynAck, 0, null, 0, 0);
        }

        /// <summary>
        /// The UDT sockets bound to one UDP socket, and the thread that reads it. A packet is
        /// "UD", its type, the connection id, a sequence number and the payload; datagrams
        /// without the "UD" mark are left alone.
        /// </summary>
        private class Mux
        {
            private static readonly Dictionary<System.Net.Sockets.Socket, Mux> All = new Dictionary<System.Net.Sockets.Socket, Mux>();
            private readonly System.Net.Sockets.Socket _udp;
            private readonly Dictionary<string, Socket> _sockets = new Dictionary<string, Socket>();
            public Socket Listener;

            public static Mux For(System.Net.Sockets.Socket udp)
            {
                lock (All)
                {
                    if (!All.TryGetValue(udp, out Mux mux))
                    {
                        mux = new Mux(udp);
                        All[udp] = mux;
                    }
                    return mux;
                }
            }

            private Mux(System.Net.Sockets.Socket udp)
            {
                _udp = udp;
                new Thread(ReceiveLoop) { IsBackground = true, Name = "Udt.Mux" }.Start();
            }

            public static string Key(IPEndPoint remote, int id, bool isInitiator)
            {
                return remote + "/" + id + (isInitiator ? "i" : "a");
            }

            public void Register(Socket socket)
            {
                lock (_sockets)
                    _sockets[socket.Key] = socket;
            }

            public void Unregister(Socket socket)
            {
                lock (_sockets)
                    _sockets.Remove(socket.Key);
            }

            public void SendPacket(Socket socket, byte type, int seq, byte[] data, int offset, int count)
            {
                byte[] packet = new byte[HeaderLength + count];
                packet[0] = (byte)'U';
                packet[1] = (byte)'D';
                // The high bit tells the other end which of the pair sent the packet.
                packet[2] = (byte)(type | (socket._isInitiator ? 0x80 : 0));
                Buffer.BlockCopy(BitConverter.GetBytes(socket._id), 0, packet, 3, 4);
                Buffer.BlockCopy(BitConverter.GetBytes(seq), 0, packet, 7, 4);
                if (count > 0)
                    Buffer.BlockCopy(data, offset, packet, HeaderLength, count);
                try
                {
                    _udp.SendTo(packet, socket.RemoteEndPoint);
                }
                catch (Exception)
                {
                    // A lost datagram is sent again by the retry loops.
                }
            }

            private void ReceiveLoop()
            {
                byte[] packet = new byte[HeaderLength + MaxPayload];
                while (true)
                {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int length;
                    try
                    {
                        length = _udp.ReceiveFrom(packet, ref from);
                    }
                    catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut || ex.SocketErrorCode == SocketError.ConnectionReset)
                    {
                        continue;
                    }
                    catch (Exception)
                    {
                        break;
                    }
                    if (length < HeaderLength || packet[0] != 'U' || packet[1] != 'D')
                        continue;

                    byte type = (byte)(packet[2] & 0x7F);
                    bool fromInitiator = (packet[2] & 0x80) != 0;
                    int id = BitConverter.ToInt32(packet, 3);
                    int seq = BitConverter.ToInt32(packet, 7);
                    var remote = (IPEndPoint)from;

                    Socket target;
                    lock (_sockets)
                        _sockets.TryGetValue(Key(remote, id, !fromInitiator), out target);
                    if (target != null)
                        target.OnPacket(type, seq, packet, length);
                    else if (type == Syn && fromInitiator && Listener != null)
                        Listener.OnSyn(remote, id);
                }

                lock (All)
                    All.Remove(_udp);
                List<Socket> open;
                lock (_sockets)
                    open = new List<Socket>(_sockets.Values);
                foreach (var socket in open)
                    socket.OnPacket(Fin, 0, packet, 0);
            }
        }
    }
}
