/*
 * Integration tests for LinkCloudConnection's pipe commands, driven through one shared Link
 * fixture. Most tests pair a sender and a receiver on a fresh relay ticket, then push commands
 * through CommandManager's map and wait for the UpdateInfo states, reply results and cloud posts
 * that follow. Byte forwarding is checked end to end over the peers' local TCP connections.
 * Private fields are read by reflection to check region and STUN state, and process-wide settings
 * are set back in finally blocks so later tests start from the WW region. One test starts the
 * program as a separate mono process and checks only its log and exit code.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using WebsocketConnection;
using Xunit;
using Cmd = WebsocketConnection.CommandManager.ConnectionCommand;

namespace LinkCloudConnection.Tests
{
    [Collection("Link")]
    public class JobTests
    {
        private readonly Link _link;

        public JobTests(Link link)
        {
            _link = link;
        }

        [Fact]
        public void Start_PassesModuleCheck_StartsPipeServer_ExitsWithoutLinkService()
        {
            // Runs the built executable as its own process with debug logging on and region CN;
            // the asserts expect it to stop because the link service is not running.
            var start = new ProcessStartInfo("mono", "LinkCloudConnection.exe /d 1 /r CN")
            {
                WorkingDirectory = Path.GetDirectoryName(typeof(CommandManager).Assembly.Location),
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(start))
            {
                string log = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(30000));
                Assert.Contains("GetInfoFromArg - isDebugLog:True", log);
                Assert.Contains("GetInfoFromArg - currentRegionCode:CN", log);
                Assert.Contains("Try to start LinkCloudConnection", log);
                Assert.Contains("LinkService is not Running", log);
                Assert.Contains("agent_exit - Code = 0x100", log);
                // The logged code is 0x100, but a process exit status keeps only the low byte, so
                // 0x100 & 0xFF gives an expected ExitCode of 0.
                Assert.Equal(0x100 & 0xFF, process.ExitCode);
            }
        }

        [Fact]
        public void CreateWebsocket_PairsThroughRelay_AndForwardsBothWays()
        {
            var (sender, receiver) = _link.Pair();
            // Beyond CHANNEL_CONNECTED the sender reports BindSuccess and then
            // FunctionWaitingTransfering, while the receiver reports ConnectToDevice.
            Assert.Equal((int)Task_State.BindSuccess, Link.State(_link.WaitUpdate(sender.RequestId, u => Link.State(u) == (int)Task_State.BindSuccess)));
            _link.WaitUpdate(sender.RequestId, u => Link.State(u) == (int)Task_State.FunctionWaitingTransfering);
            _link.WaitUpdate(receiver.RequestId, u => Link.State(u) == (int)Task_State.ConnectToDevice);

            Link.AssertForwards(sender, receiver, "to the receiver");
            Link.AssertForwards(receiver, sender, "to the sender");
        }

        [Fact]
        public void CreateWebsocket_OtherPairCodeForSameRequest_EndsTheTask()
        {
            var first = _link.Create(21, Guid.NewGuid().ToString("N"), "1111", true);
            // Signaling is awaited first so the task is in progress when the second request with
            // the same RequestId comes in.
            _link.WaitUpdate(first.RequestId, u => Link.State(u) == (int)Task_State.Signaling);

            // Same RequestId but another relay ticket and pair code 2222; the program ends the
            // first task and reports PairCodeNotMatchCase through its update.
            var request = new JObject { ["RequestId"] = first.RequestId, ["WsServerUrl"] = _link.RelayUrl, ["Ticket"] = "other", ["PairCode"] = "2222" };
            _link.Command(Cmd.CreateWebsocket, 22, request.ToString());
            // The case value is read from the TaskState field, the same field that carries the
            // task states.
            _link.WaitUpdate(first.RequestId, u => Link.State(u) == (int)CaseType.PairCodeNotMatchCase);
        }

        [Fact]
        public void GetWebsocketDeviceInfo_ReturnsThePeersDevice()
        {
            var (sender, receiver) = _link.Pair();
            var reply = _link.Command(Cmd.GetWebsocketDeviceInfo, 31, new JObject { ["RequestId"] = sender.RequestId }.ToString());
            Assert.Equal(1, reply.Result);
            var device = JObject.Parse(reply.Body);
            Assert.Equal("Name" + receiver.RequestId, (string)device["DeviceName"]);
            Assert.Equal(receiver.DeviceId, (string)device["DeviceId"]);
            Assert.Equal("1", (string)device["DevicePlatform"]);

            // A RequestId with no matching task gets an empty body.
            var unknown = _link.Command(Cmd.GetWebsocketDeviceInfo, 32, new JObject { ["RequestId"] = 1 }.ToString());
            Assert.Equal("", unknown.Body);
        }

        [Fact]
        public void CleanTask_ClosesTheTask_AndThePeerReportsItsClose()
        {
            var (sender, receiver) = _link.Pair();
            Assert.Equal(1, _link.Command(Cmd.CleanTask, 41, new JObject { ["RequestId"] = sender.RequestId }.ToString()).Result);
            _link.WaitUpdate(sender.RequestId, u => Link.State(u) == (int)CaseType.CleanTask);
            // The receiver had opened its local connection, so its close is reported as manual.
            _link.WaitUpdate(receiver.RequestId, u => Link.State(u) == (int)TaskState.CLOSE_SOCKET_MANUAL);
            // The task is gone after the first CleanTask, so the repeat for the same RequestId
            // answers with result 0.
            Assert.Equal(0, _link.Command(Cmd.CleanTask, 42, new JObject { ["RequestId"] = sender.RequestId }.ToString()).Result);
        }

        [Fact]
        public void UpdateRegionCode_SwitchesTheStunServerRegion()
        {
            try
            {
                Assert.Equal(1, _link.Command(Cmd.UpdateRegionCode, 51, "{\"RegionCode\":\"CN\"}").Result);
                Assert.True((bool)_link.GetField("_isCN"));
                // With the LINKCLOUD_STUN_HOST override, the CN region resolves to the local STUN
                // host.
                Assert.Equal(Link.StunHost, _link.GetField("_stunServerURL"));
            }
            finally
            {
                // Going back to WW in finally keeps the singleton's region as the other tests
                // expect, even when an assert above fails.
                _link.Command(Cmd.UpdateRegionCode, 52, "{\"RegionCode\":\"WW\"}");
            }
            Assert.False((bool)_link.GetField("_isCN"));
        }

        [Fact]
        public void SendStartSendType_WebSocket_AnnouncesTheFallback_AndKeepsTheRelayPath()
        {
            var (sender, receiver) = _link.Pair();
            var confirm = StartBoth(sender, receiver, Socket_Type.WebSocket, 5);
            // The first ConnectionConfirm is the receiver's, and it carries the fail reason 5 that
            // the sender announced.
            Assert.Equal(5, (int)confirm["wifidirectFailReason"]);
            foreach (var peer in new[] { sender, receiver })
                Assert.Equal((int)Socket_Type.WebSocket, (int)_link.WaitUpdate(peer.RequestId, u => Link.State(u) == (int)Task_State.Transfering)["TaskSocketType"]);
            Link.AssertForwards(sender, receiver, "still on the relay");
            Link.AssertForwards(receiver, sender, "back on the relay");
        }

        [Fact]
        public void SendStartSendType_Udt_MovesTheDataToThePunchedP2pPath()
        {
            var (sender, receiver) = _link.Pair();
            foreach (var peer in new[] { sender, receiver })
                Assert.Equal((int)Socket_Type.Udt, (int)_link.WaitUpdate(peer.RequestId, u => Link.State(u) == (int)TaskState.CHANNEL_CONNECTED)["LocalSocketType"]);

            StartBoth(sender, receiver, Socket_Type.Udt, 0);
            foreach (var peer in new[] { sender, receiver })
                Assert.Equal((int)Socket_Type.Udt, (int)_link.WaitUpdate(peer.RequestId, u => Link.State(u) == (int)Task_State.Transfering)["TaskSocketType"]);

            // The sender has dropped its relay channel, so these bytes can only cross by UDT.
            Link.AssertForwards(sender, receiver, new string('p', 5000));
            // 5000 bytes are sent first so the UDT transfer has to move more than a small packet.
            Link.AssertForwards(receiver, sender, "p2p back");

            // The sender's statistics record a P2P connection method and a nonzero success reason.
            var info = PostedInfo(sender);
            Assert.Equal((int)WebsocketConnection.Signaling.Signal_ConnectionMethod.P2P, (int)info["ConnectionMethod"]);
            Assert.NotEqual(0, (int)info["SuccessReason"]);
        }

        [Fact]
        public void SendStartSendType_WebSocketBeforeThePeerJoins_StillSendsTheDeviceAttributes()
        {
            string wsTicket = Guid.NewGuid().ToString("N");
            var sender = _link.Create(61, wsTicket, "1234", true);
            var request = new JObject { ["RequestId"] = sender.RequestId, ["StartSendType"] = (int)Socket_Type.WebSocket, ["wifidirectFailReason"] = 0 };
            // The announcement arrives while the sender has no peer yet, and it is still accepted
            // with result 1.
            Assert.Equal(1, _link.Command(Cmd.SendStartSendType, 62, request.ToString()).Result);

            // The receiver opens its local connection once the sender's attributes have arrived.
            var receiver = _link.Create(63, wsTicket, "1234", false);
            // An accepted local connection within 20 s shows the receiver got the sender's
            // attributes.
            Assert.True(receiver.Listener.AcceptTcpClientAsync().Wait(20000));
        }

        [Fact]
        public void CreateWebsocket_TakesAnEndedSendersUnusedStunSocket_ForItsP2pPath()
        {
            // Refreshes network state first so the task below starts with a STUN socket of its
            // own.
            NetworkEventHelper.Instance.NetworkChecker(true);
            var unused = _link.Create(64, Guid.NewGuid().ToString("N"), "1234", true);
            Assert.Equal(1, _link.Command(Cmd.CleanTask, 65, new JObject { ["RequestId"] = unused.RequestId }.ToString()).Result);
            var stunInfos = (System.Collections.ICollection)_link.GetField("_stunLocalInfoList");
            // Polls for up to 10 s, in 100 ms steps, until the ended task's STUN info lands in the
            // list.
            for (int i = 0; i < 100 && stunInfos.Count == 0; i++)
                Thread.Sleep(100);
            Assert.Equal(1, stunInfos.Count);

            string wsTicket = Guid.NewGuid().ToString("N");
            var sender = _link.Create(66, wsTicket, "1234", true);
            // Creating the next sender takes the single stored entry at once, leaving the list
            // empty.
            Assert.Equal(0, stunInfos.Count);
            // Any pending finalizers run here, before the receiver joins, so the UDT checks below
            // also hold after they have run.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            var receiver = _link.Create(67, wsTicket, "1234", false);
            foreach (var peer in new[] { sender, receiver })
                Assert.Equal((int)Socket_Type.Udt, (int)_link.WaitUpdate(peer.RequestId, u => Link.State(u) == (int)TaskState.CHANNEL_CONNECTED)["LocalSocketType"]);
        }

        [Fact]
        public void SignalingInfo_IsPostedThroughTheCloudApi_WhenTheSenderStartsTransfering()
        {
            var (sender, receiver) = _link.Pair();
            StartBoth(sender, receiver, Socket_Type.WebSocket, 0);

            var info = PostedInfo(sender);
            Assert.Equal(receiver.DeviceId, (string)info["ReceiverDeviceId"]);
            Assert.Equal((int)WebsocketConnection.Signaling.Signal_ConnectionMethod.WebSocket, (int)info["ConnectionMethod"]);
        }

        [Fact]
        public void NetworkChange_RefreshesTheStunServerForTheRegion()
        {
            try
            {
                GlobalVariable.currentRegionCode = "CN";
                NetworkEventHelper.Instance.NetworkChecker(true);
                Assert.True((bool)_link.GetField("_isCN"));
            }
            finally
            {
                GlobalVariable.currentRegionCode = "WW";
                NetworkEventHelper.Instance.NetworkChecker(true);
            }
            Assert.False((bool)_link.GetField("_isCN"));
            Assert.Equal(Link.StunHost, _link.GetField("_stunServerURL"));
        }

        [Fact]
        public void Commands_WithoutBodyBadJsonOrUnknownTask_ReplyResultZero()
        {
            foreach (Cmd cmd in new[] { Cmd.CreateWebsocket, Cmd.GetWebsocketDeviceInfo, Cmd.CleanTask, Cmd.UpdateRegionCode, Cmd.SendStartSendType })
            {
                // Tickets 90+cmd and 80+cmd keep each reply apart for the five commands; both the
                // null body and the bad JSON must give result 0.
                Assert.Equal(0, _link.Command(cmd, 90 + (int)cmd, null).Result);
                Assert.Equal(0, _link.Command(cmd, 80 + (int)cmd, "{not json").Result);
            }
            // Valid JSON for a RequestId with no task still yields result 0.
            Assert.Equal(0, _link.Command(Cmd.SendStartSendType, 70, "{\"RequestId\":1,\"StartSendType\":1,\"wifidirectFailReason\":0}").Result);
            // UnknownCmd has no entry in the map, so it has no handler to run.
            Assert.False(((System.Collections.IDictionary)_link.GetField("_cmdMap")).Contains(Cmd.UnknownCmd));
        }

        [Fact]
        public void SignalingInfo_CutsLongTextFieldsTo16Characters()
        {
            var info = new WebsocketConnection.Signaling.SignalingInfo { ModelName = new string('m', 20), AppVersion = "1.2" };
            // A 20-character model name is cut to its first 16 characters, while a 3-character
            // version stays as it is.
            Assert.Equal(new string('m', 16), info.ModelName);
            Assert.Equal("1.2", info.AppVersion);
        }

        /// <summary>
        /// The statistics the cloud API stand-in received for this sender.
        /// </summary>
        private JObject PostedInfo(Peer sender)
        {
            JObject info = null;
            // Thread.Sleep sits in the loop's step clause, so it runs after each attempt that
            // found nothing: at most 100 reads spread over about 10 s.
            for (int i = 0; i < 100 && info == null; i++, Thread.Sleep(100))
                info = File.ReadAllLines(_link.PostFile).Select(JObject.Parse)
                    .Where(post => ((string)post["CmdUrl"]).EndsWith("/wscmd/signalinginfo"))
                    .Select(post => JObject.Parse((string)post["DataContent"]))
                    .FirstOrDefault(data => (string)data["SenderDeviceId"] == sender.DeviceId);
            Assert.NotNull(info);
            return info;
        }

        /// <summary>
        /// Announces the type on each side once the other side's announcement has arrived, as
        /// the link service does, then once more on the sender; returns the receiver's
        /// confirmation.
        /// </summary>
        private JObject StartBoth(Peer sender, Peer receiver, Socket_Type type, int wifiDirectFailReason)
        {
            JObject confirm = null;
            // The sender announces first and the receiver's ConnectionConfirm for that type is
            // awaited; then the roles swap.
            foreach (var (from, to) in new[] { (sender, receiver), (receiver, sender) })
            {
                var request = new JObject { ["RequestId"] = from.RequestId, ["StartSendType"] = (int)type, ["wifidirectFailReason"] = wifiDirectFailReason };
                Assert.Equal(1, _link.Command(Cmd.SendStartSendType, 70 + (int)type, request.ToString()).Result);
                var update = _link.WaitUpdate(to.RequestId, u => Link.State(u) == (int)Task_State.ConnectionConfirm && (int)u["TargetSocketType"] == (int)type);
                // Only the first confirmation is kept, the receiver's one caused by the sender's
                // announcement.
                confirm = confirm ?? update;
            }
            // A last announcement from the sender with ticket 79 follows once both confirmations
            // are in.
            var again = new JObject { ["RequestId"] = sender.RequestId, ["StartSendType"] = (int)type, ["wifidirectFailReason"] = wifiDirectFailReason };
            Assert.Equal(1, _link.Command(Cmd.SendStartSendType, 79, again.ToString()).Result);
            return confirm;
        }
    }
}
