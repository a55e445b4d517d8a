/*
 * Runs the LinkCloudConnection program in-process against local test services and records every
 * packet it writes to its reply pipe. The Link constructor sets the environment overrides, starts
 * the STUN server on a background thread and the relay under Node, then connects a named pipe to
 * itself and injects that pipe and a cancellation source into the CommandManager singleton. A
 * background thread parses reply-pipe packets into a shared list. The wait helpers poll that list
 * under its lock until a match appears or the timeout fails the test. One Link is shared by the
 * collection, and tests in the assembly run one at a time.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WebsocketConnection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LinkCloudConnection.Tests
{
    /// <summary>
    /// One packet read from the reply pipe: the 16-byte header's type, result and ticket, and the
    /// body as text.
    /// </summary>
    public class Packet
    {
        /// <summary>
        /// Copied from header bytes 1 and 3; Ticket is the little-endian int at offset 4, so a
        /// reply can be matched to the command that caused it.
        /// </summary>
        public byte Type, Result;
        public int Ticket;
        public string Body;
    }

    /// <summary>
    /// A task's own end: the local TCP connection the program opened to the test's listener.
    /// </summary>
    public class Peer
    {
        /// <summary>
        /// Unique per Create call, taken from Link._nextId, and used both to filter UpdateInfo
        /// packets and to build the device id, model and name.
        /// </summary>
        public ulong RequestId;
        public string DeviceId;
        /// <summary>
        /// Bound to an ephemeral loopback port that is sent as TcpPort; the program connects here
        /// once the channel is up.
        /// </summary>
        public TcpListener Listener;
        public TcpClient Local;
    }

    /// <summary>
    /// Starts the stand-ins (relay, STUN, and the cloud API's settings), and plays the pipe
    /// loop's part for CommandManager: its reply pipe is a pipe this fixture reads.
    /// </summary>
    public class Link : IDisposable
    {
        public const string StunHost = "127.0.0.2";
        /// <summary>
        /// Every Link in the process shares this temp file through LINKCLOUD_POST_FILE; PostedInfo
        /// in the tests reads it as one JSON object per line.
        /// </summary>
        public readonly string Root, PostFile = Path.GetTempFileName();
        public readonly string RelayUrl;
        private readonly Process _relay;
        private readonly Socket _stun;
        private readonly NamedPipeServerStream _replyPipe;
        private readonly NamedPipeClientStream _reader;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly List<Packet> _packets = new List<Packet>();
        /// <summary>
        /// Seeded from the low 16 bits of the tick count and raised atomically, so RequestIds
        /// differ between runs and between Create calls in one run.
        /// </summary>
        private static int _nextId = Environment.TickCount & 0xFFFF;

        public Link()
        {
            // Walks up from the test assembly's folder until a parent holds stubs/relay/relay.js,
            // so the tests work from any build output depth.
            Root = Path.GetDirectoryName(typeof(Link).Assembly.Location);
            while (!File.Exists(Path.Combine(Root, "stubs", "relay", "relay.js")))
                Root = Path.GetDirectoryName(Root);

            // Both variables are set before any program code in this process reads them, and they
            // stay set for every test that shares this fixture.
            Environment.SetEnvironmentVariable("LINKCLOUD_STUN_HOST", StunHost);
            Environment.SetEnvironmentVariable("LINKCLOUD_POST_FILE", PostFile);
            _stun = StunServer.Program.Open(IPAddress.Parse(StunHost));
            new Thread(() => StunServer.Program.Serve(_stun)) { IsBackground = true }.Start();

            // Binding port 0 makes the OS pick a free port; the listener is stopped right away so
            // the relay process can bind that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _relay = Process.Start(new ProcessStartInfo("node", $"relay.js {port}")
            {
                WorkingDirectory = Path.Combine(Root, "stubs", "relay"),
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Blocks until the relay's first output line contains "listening", so no test reaches
            // the relay before it accepts connections.
            Assert.Contains("listening", _relay.StandardOutput.ReadLine());
            // Drains the rest of the redirected output on a background thread so the relay never
            // blocks once the pipe buffer is full.
            new Thread(() => _relay.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();
            RelayUrl = $"http://127.0.0.1:{port}";

            string pipeName = "LinkCloudConnectionTests." + Process.GetCurrentProcess().Id;
            // Outbound server end with one instance; it is handed to CommandManager as its reply
            // pipe, and _reader is the inbound client end in this same process.
            _replyPipe = new NamedPipeServerStream(pipeName, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            _reader = new NamedPipeClientStream(".", pipeName, PipeDirection.In, PipeOptions.Asynchronous);
            // The accept must start before the blocking Connect, otherwise both ends of the
            // in-process pipe would wait on each other.
            var waiting = _replyPipe.WaitForConnectionAsync();
            _reader.Connect(5000);
            waiting.Wait();
            // Reflection puts the fixture's pipe and token source into the singleton's private
            // fields, so its replies and its cancellation go through this fixture.
            SetField("replyPipe", _replyPipe);
            SetField("serverPipe_cts", _cts);
            new Thread(ReadPackets) { IsBackground = true }.Start();
        }

        internal CommandManager Manager => CommandManager.Instance;

        public object GetField(string name)
        {
            // Static is included in the flags so static private fields such as the command map can
            // also be read; for a static field the Manager argument is ignored.
            return typeof(CommandManager).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(Manager);
        }

        private void SetField(string name, object value)
        {
            typeof(CommandManager).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Manager, value);
        }

        /// <summary>
        /// Runs a command through CommandManager's command map, as the pipe loop does, and
        /// returns its reply.
        /// </summary>
        internal Packet Command(CommandManager.ConnectionCommand cmd, int ticket, string body)
        {
            // Handlers take the reply pipe, a zero, the ticket, the UTF-8 body (or null when body
            // is null) and the shared token source, and return whether they completed.
            var map = (Dictionary<CommandManager.ConnectionCommand, Func<NamedPipeServerStream, int, int, byte[], CancellationTokenSource, Task<bool>>>)GetField("_cmdMap");
            // Waits up to 20 s for the handler's task; a task that is still running at that point
            // fails the test.
            Assert.True(map[cmd](_replyPipe, 0, ticket, body == null ? null : Encoding.UTF8.GetBytes(body), _cts).Wait(20000));
            // The reply is found by type and ticket, and packets are never removed, so a reply
            // with an already used ticket can match an earlier packet.
            return WaitPacket(p => p.Type == (byte)CommandManager.PacketType.Reply && p.Ticket == ticket);
        }

        public Packet WaitPacket(Func<Packet, bool> match, int timeoutMs = 20000)
        {
            // The deadline is checked only after each scan, so a packet that is already present is
            // returned even when timeoutMs is zero.
            var end = DateTime.Now.AddMilliseconds(timeoutMs);
            lock (_packets)
            {
                while (true)
                {
                    var found = _packets.FirstOrDefault(match);
                    if (found != null)
                        return found;
                    Assert.True(DateTime.Now < end, "no such packet");
                    // Monitor.Wait releases the lock so ReadPackets can add packets; it returns on
                    // its PulseAll or after 100 ms and the list is scanned again.
                    Monitor.Wait(_packets, 100);
                }
            }
        }

        /// <summary>
        /// Waits for an UpdateInfo packet of this task whose body matches.
        /// </summary>
        public JObject WaitUpdate(ulong requestId, Func<JObject, bool> match, int timeoutMs = 20000)
        {
            // Packets are checked for a matching RequestId before the caller's predicate, so that
            // predicate sees only this task's updates.
            var packet = WaitPacket(p => p.Type == (byte)CommandManager.PacketType.UpdateInfo
                && (ulong)JObject.Parse(p.Body)["RequestId"] == requestId && match(JObject.Parse(p.Body)), timeoutMs);
            return JObject.Parse(packet.Body);
        }

        public static int State(JObject update) => (int)update["TaskState"];

        public Peer Create(int ticket, string wsTicket, string pairCode, bool isSender)
        {
            // Interlocked.Increment returns the new value, so with a seed of 500 the first two
            // peers get RequestIds 501 and 502.
            var peer = new Peer { RequestId = (ulong)Interlocked.Increment(ref _nextId), Listener = new TcpListener(IPAddress.Loopback, 0) };
            peer.DeviceId = "device" + peer.RequestId;
            peer.Listener.Start();
            // The fields of the CreateWebsocket request; WsServerUrl points at the relay this
            // fixture started, and TcpPort is the peer's own listener.
            var request = new JObject
            {
                ["RequestId"] = peer.RequestId,
                ["WsServerUrl"] = RelayUrl,
                ["Ticket"] = wsTicket,
                ["DeviceId"] = peer.DeviceId,
                ["DeviceModel"] = "Model" + peer.RequestId,
                ["IsProvider"] = false,
                ["PairCode"] = pairCode,
                ["WsFunction"] = 0,
                ["IsSender"] = isSender,
                ["DeviceName"] = "Name" + peer.RequestId,
                ["OsVersion"] = "10",
                ["ServiceVersion"] = "1.0",
                ["AppVersion"] = "2.0",
                ["TcpPort"] = ((IPEndPoint)peer.Listener.LocalEndpoint).Port,
                ["WifidirectTcpPort"] = 0,
                ["WifidirectDeviceName"] = ""
            };
            // A result of 1 marks a successful command; the command tests also expect 0 for bodies
            // the program rejects.
            Assert.Equal(1, Command(CommandManager.ConnectionCommand.CreateWebsocket, ticket, request.ToString()).Result);
            return peer;
        }

        /// <summary>
        /// Creates a sender and a receiver on one relay ticket and waits until both have taken
        /// their local connection and reached CHANNEL_CONNECTED.
        /// </summary>
        public (Peer sender, Peer receiver) Pair()
        {
            string wsTicket = Guid.NewGuid().ToString("N");
            // The shared relay ticket and the same pair code are what match the two tasks; tickets
            // 11 and 12 only tag the two replies.
            var sender = Create(11, wsTicket, "1234", true);
            var receiver = Create(12, wsTicket, "1234", false);
            foreach (var peer in new[] { sender, receiver })
            {
                WaitUpdate(peer.RequestId, u => State(u) == (int)TaskState.CHANNEL_CONNECTED);
                // The program opens its local TCP connection only around CHANNEL_CONNECTED, so the
                // accept comes after that update has been seen.
                var accepting = peer.Listener.AcceptTcpClientAsync();
                Assert.True(accepting.Wait(5000));
                peer.Local = accepting.Result;
                // Makes reads in AssertForwards throw after 10 s instead of hanging when data
                // never arrives.
                peer.Local.ReceiveTimeout = 10000;
            }
            return (sender, receiver);
        }

        public static void AssertForwards(Peer from, Peer to, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            from.Local.GetStream().Write(data, 0, data.Length);
            var received = new byte[data.Length];
            // A stream Read may return fewer bytes than asked for, so the loop keeps reading until
            // all bytes of the text are in.
            for (int read = 0; read < data.Length; )
                read += to.Local.GetStream().Read(received, read, data.Length - read);
            Assert.Equal(text, Encoding.UTF8.GetString(received));
        }

        private void ReadPackets()
        {
            var header = new byte[CommandManager.PipeReplyHeaderLength];
            // Any exception, including a failed header check or a closed pipe, ends this thread
            // without a trace; later waits then run out their timeouts.
            try
            {
                // Each packet is a fixed-length header followed by a body whose length is the
                // little-endian int at header offset 8.
                while (ReadFully(header))
                {
                    Assert.Equal(CommandManager.PipeHeader, header[0]);
                    var body = new byte[BitConverter.ToInt32(header, 8)];
                    ReadFully(body);
                    // With a declared length of 0 the body is an empty array and Body is "", which
                    // is what GetWebsocketDeviceInfo returns for an unknown task.
                    var packet = new Packet { Type = header[1], Result = header[3], Ticket = BitConverter.ToInt32(header, 4), Body = Encoding.UTF8.GetString(body) };
                    lock (_packets)
                    {
                        _packets.Add(packet);
                        // Wakes every WaitPacket caller blocked in Monitor.Wait so each scans the
                        // list again for its match.
                        Monitor.PulseAll(_packets);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private bool ReadFully(byte[] buffer)
        {
            for (int read = 0; read < buffer.Length; )
            {
                int n = _reader.Read(buffer, read, buffer.Length - read);
                // A zero-byte read means the writer has closed the pipe, and false ends the read
                // loop in ReadPackets.
                if (n == 0)
                    return false;
                read += n;
            }
            return true;
        }

        public void Dispose()
        {
            // Cancels the token source that was injected into CommandManager, then stops the relay
            // and the STUN socket and removes the post file.
            _cts.Cancel();
            try { _relay.Kill(); } catch (Exception) { }
            _stun.Close();
            File.Delete(PostFile);
        }
    }

    /// <summary>
    /// As an xUnit collection fixture, one Link is built for all classes marked Collection("Link")
    /// and disposed after the last of them has run.
    /// </summary>
    [CollectionDefinition("Link")]
    public class LinkCollection : ICollectionFixture<Link>
    {
    }
}
