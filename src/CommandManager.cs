/*
 * Runs a local named-pipe command server. It waits for a client on an outbound ".2" pipe and then
 * an inbound ".1" pipe, checks the client process on each, reads 12-byte headers with optional
 * bodies, and sends each command to an async handler through _cmdMap. Handlers parse JSON bodies
 * and create or look up FileTransferTask entries keyed by request id. They answer with a 16-byte
 * reply header plus optional payload, written under _outgoingPipeLock, and task state changes push
 * UpdateInfo packets over the same pipe. Cached STUN results and the STUN server URL are reset
 * from region and network events, and leaving the server loop ends the process with code 0x100.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WebsocketConnection.Signaling;
using WebsocketConnection.Utils;

namespace WebsocketConnection
{
    /// <summary>
    /// Instance hands out one lazily built object. The constructor is public too, so each direct
    /// construction builds another command map and adds another network-change subscription.
    /// </summary>
    class CommandManager
    {
        /// <summary>
        /// Values travel in byte 1 of every pipe header. The read loop acts on SendCommand,
        /// KeepAlive and StopPipe and logs any other value, while Reply and UpdateInfo are the
        /// types this side writes.
        /// </summary>
        public enum PacketType : byte
        {
            Request = 0xE1,
            Reply = 0xE2,
            SendCommand = 0xE3,
            UpdateInfo = 0xE4,
            KeepAlive = 0xE5,
            StopPipe = 0xEE,
        }

        /// <summary>
        /// Carried in byte 3 of a SendCommand header. Any byte that is not a key of _cmdMap,
        /// including the gaps at 3 and 6, is answered at once with result 0 and no payload.
        /// </summary>
        public enum ConnectionCommand : byte
        {
            UnknownCmd = 0,
            CreateWebsocket = 1,
            GetWebsocketDeviceInfo = 2,
            CleanTask = 4,
            UpdateRegionCode = 5,
            SendStartSendType = 7,
        }

        /// <summary>
        /// Incoming header layout: byte 0 marker, byte 1 packet type, byte 3 command, bytes 4-7
        /// ticket and bytes 8-11 body length, both Int32 in machine byte order via BitConverter.
        /// Byte 2 is never read.
        /// </summary>
        public const int PipeHeaderLength = 12;
        /// <summary>
        /// Outgoing header layout: marker, packet type, version, result byte, then ticket, payload
        /// length and client process id as 4-byte integers, so 4 + 4 + 4 + 4 = 16 bytes.
        /// </summary>
        public const int PipeReplyHeaderLength = 16;
        /// <summary>
        /// Both directions start with this marker. The reader ends the session when byte 0 of a
        /// header has any other value.
        /// </summary>
        public const byte PipeHeader = 0x1C;
        /// <summary>
        /// Written into byte 2 of every reply and update header.
        /// </summary>
        public const byte PipeCmdVersion = 0x01;

        /// <summary>
        /// The pipe names inside the server loop are built from this field, which Start sets before
        /// calling StartPipeServer.
        /// </summary>
        private string _pipeName = string.Empty;

        /// <summary>
        /// serverPipe only receives requests and replyPipe only sends. Both are torn down and
        /// rebuilt at the top of every session loop iteration. Handlers and task events write
        /// replies through the replyPipe field, so they reach whichever pipe is current at write
        /// time.
        /// </summary>
        private NamedPipeServerStream serverPipe = null, replyPipe = null;
        /// <summary>
        /// Cancelled by Stop or by a later StartPipeServer call. Handlers also receive it, and its
        /// token bounds payload writes.
        /// </summary>
        private CancellationTokenSource serverPipe_cts = null;

        /// <summary>
        /// Handler arguments in order: reply pipe, client process id, ticket, request body (null
        /// when the header length is zero or less), and the server cancellation source.
        /// </summary>
        private Dictionary<ConnectionCommand, Func<NamedPipeServerStream, int, int, byte[], CancellationTokenSource, Task<bool>>> _cmdMap = null;
        /// <summary>
        /// Live transfer tasks keyed by RequestId. Entries are added by the create handler and
        /// removed by each task's Disposed handler.
        /// </summary>
        private ConcurrentDictionary<ulong, FileTransferTask> _fileTransferReqsList = new ConcurrentDictionary<ulong, FileTransferTask>();
        /// <summary>
        /// One permit, so the header and payload of one packet are written back to back. Without
        /// it, another handler's packet could be interleaved between them on the shared reply pipe.
        /// </summary>
        private SemaphoreSlim _outgoingPipeLock = new SemaphoreSlim(1);

        /// <summary>
        /// Pool of prepared STUN results, locked on the collection itself. The create handler takes
        /// entries from index 0, disposed sender tasks give unused ones back, and every network
        /// change clears it.
        /// </summary>
        private ObservableCollection<StunLocalInfo> _stunLocalInfoList = new ObservableCollection<StunLocalInfo>();
        private int _maxStunLocalInfoSize = 2;

        /// <summary>
        /// Process id recorded by the first successful CheckLinkServicePid call; zero means nothing
        /// has been recorded yet.
        /// </summary>
        private int _linkServicePid = 0;
        /// <summary>
        /// Set when the client sends StopPipe. After pending handlers are waited on, it makes the
        /// loop throw so the process exits.
        /// </summary>
        private bool active_exit = false;
        /// <summary>
        /// Lazy&lt;T&gt; with the default mode builds the instance once even when several threads
        /// read Instance at the same time.
        /// </summary>
        private static readonly Lazy<CommandManager> LazyInstance = new Lazy<CommandManager>(() => new CommandManager());
        public static CommandManager Instance => LazyInstance.Value;

        /// <summary>
        /// GetNamedPipeClientProcessId
        /// This function retrieves the client process identifier for the specified named pipe.
        /// </summary>
        /// <param name="Pipe">
        /// A handle to a pipe instance created by the CreateNamedPipe function or to the client end of a named pipe created by the CreateFile function.
        /// </param>
        /// <param name="ClientProcessId">
        /// A pointer to a variable that receives the client's process identifier.
        /// </param>
        /// <returns>
        /// If the server calls GetNamedPipeClientProcessId and the return value is zero, the server should no longer act on behalf of the client.
        /// In particular, the server should not attempt to access resources on behalf of the client, and it should not attempt to revert to itself.
        /// To get extended error information, the server can call GetLastError.
        /// If the server calls GetNamedPipeClientProcessId and the return value is nonzero, the server can act on behalf of the client only until the server reverts to process security.
        /// </returns>
        [DllImport("kernel32.dll", EntryPoint = "GetNamedPipeClientProcessId", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(
            IntPtr Pipe,
            out int ClientProcessId);

        /// <summary>
        /// Returns the id of the process on the other end of the pipe, or 0 when the native call
        /// fails. The 0 is still handed to the module verification and echoed in reply headers.
        /// </summary>
        private static int GetNamedPipeClientProcID(NamedPipeServerStream pipeServer)
        {
            bool bIsConnected = false;
            int iClientProcessId = 0;

            // DangerousGetHandle returns the raw handle without taking a reference, so the stream
            // must stay undisposed for the duration of this call.
            bIsConnected = CommandManager.GetNamedPipeClientProcessId(pipeServer.SafePipeHandle.DangerousGetHandle(), out iClientProcessId);

            if (bIsConnected)
                return iClientProcessId;
            else
                return 0;
        }


        /// <summary>
        /// Builds the command table synchronously. The network helper hookup and first check run on
        /// a pool thread so construction does not wait on them.
        /// </summary>
        public CommandManager()
        {
            // The task is not awaited, so an exception inside it never reaches the constructor.
            // netEventHelper stays null until this body has run.
            Task.Run(() =>
            {
                netEventHelper = NetworkEventHelper.Instance;
                NetworkEventHelper.Instance.NetworkChangedEvent += NetworkEventHandler;
                netEventHelper.NetworkChecker(false);
            }).ConfigureAwait(false);

            // Only these five commands have handlers. Every other ConnectionCommand byte falls
            // into the invalid-command branch of the read loop.
            _cmdMap = new Dictionary<ConnectionCommand, Func<NamedPipeServerStream, int, int, byte[], CancellationTokenSource, Task<bool>>>
            {
                [ConnectionCommand.CreateWebsocket] = DoCreateWebsocketCmdAsync,
                [ConnectionCommand.GetWebsocketDeviceInfo] = DoGetWebsocketDeviceInfoCmdAsync,
                [ConnectionCommand.CleanTask] = DoCleanTaskCmdAsync,
                [ConnectionCommand.UpdateRegionCode] = DoUpdateRegionCodeCmdAsync,
                [ConnectionCommand.SendStartSendType] = DoSendStartSendTypeCmdAsync
            };
            LogManager.Log("CommandManager init");
        }

        /// <summary>
        /// The fixed base name yields the pipe pair "&lt;name&gt;.1" (requests in) and
        /// "&lt;name&gt;.2" (replies out).
        /// </summary>
        public void Start()
        {
            _pipeName = "BriveriaLinkCloudPipe";
            StartPipeServer(_pipeName);
        }

        /// <summary>
        /// Only cancels the token. Pending pipe reads see it at once, but a wait for a client
        /// connection is bound only to its own 60-second source, so the loop can take up to that
        /// long to notice.
        /// </summary>
        public void Stop()
        {
            LogManager.Log("CommandManager stop");
            if (serverPipe_cts != null)
            {
                serverPipe_cts.Cancel();
                LogManager.Log("Cancel pipe task");
            }
        }

        /// <summary>
        /// Cancels any earlier server loop and starts a new one on the thread pool. That loop
        /// serves one client session at a time until the service check fails, the client sends
        /// StopPipe, or cancellation is requested.
        /// </summary>
        public void StartPipeServer(string pipeName)
        {
            if (serverPipe_cts != null)
                serverPipe_cts.Cancel();

            // Each exit path of the delegate below throws, which faults the task and makes the
            // OnlyOnFaulted continuation call HandleError.
            serverPipe_cts = new CancellationTokenSource();
            Task.Run(async () =>
            {
                // Process id of the most recently verified client. After both pipes connect it
                // holds the ".1" client's id, which handlers echo in reply headers.
                int pipe_caller_pid = 0;
                // Reused for every header. It is zeroed before each read, so a read that stops
                // early leaves zeros, and byte 0 then fails the marker check instead of keeping
                // stale data.
                byte[] recvHeader = new byte[PipeHeaderLength];
                // Created once per StartPipeServer run and never cleared. The wait after each
                // session therefore also covers finished tasks from earlier sessions, which
                // complete immediately.
                List<Task> tasksPool = new List<Task>();
                bool chkCaller = false;

                // Caller verification is applied to both pipe connections in every session.
                chkCaller = true;

                // Each pass is one client session: rebuild the pipes, wait for both connections,
                // verify the callers, then read packets until the session ends.
                while (!serverPipe_cts.Token.IsCancellationRequested)
                {
                    // Each pipe name allows only one server instance. The previous session's
                    // streams must be disconnected and disposed before new ones with the same
                    // names can be created.
                    if (serverPipe != null)
                        StopPipeServer(serverPipe);

                    if (replyPipe != null)
                        StopPipeServer(replyPipe);

                    // A session is only offered while the named Windows service is running.
                    // Otherwise the loop ends and the process exits through HandleError.
                    if (!IsLinkServiceRunning())
                    {
                        LogManager.Log("LinkService is not Running");
                        break;
                    }

                    // Stops serving once the service process id differs from the first one
                    // recorded, for example after the service has restarted.
                    if (!CheckLinkServicePid())
                    {
                        LogManager.Log("LinkService PID changed");
                        break;
                    }

                    try
                    {
                        // Grants read/write on both pipes to the World SID and to a second SID
                        // given as a string literal.
                        PipeSecurity safeSecur = new PipeSecurity();
                        safeSecur.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
                        safeSecur.AddAccessRule(new PipeAccessRule(new SecurityIdentifier("S-1-15-2-1"), PipeAccessRights.ReadWrite, AccessControlType.Allow));

                        LogManager.Log("Start to create serverPipe", LogManager.LogLevel.Critical);
                        // The outbound reply pipe is created and connected first. It uses one
                        // instance, byte mode, and 0x400000-byte (4 MiB) buffers in each
                        // direction.
                        replyPipe = new NamedPipeServerStream($"{_pipeName}.2", PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.WriteThrough | PipeOptions.Asynchronous, 0x400000, 0x400000, safeSecur);
                        serverPipe = new NamedPipeServerStream($"{_pipeName}.1", PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.WriteThrough | PipeOptions.Asynchronous, 0x400000, 0x400000, safeSecur);
                    }
                    catch (Exception ex)
                    {
                        LogManager.Log($"Create Pipe exception: {ex.Message}", LogManager.LogLevel.Exception);
                        // Rethrowing here faults the server task, so a failure to create the pipes
                        // ends the process.
                        throw ex;
                    }

                    try
                    {
                        CancellationTokenSource waitTimeoutSrc = null;
                        LogManager.Log("Pipe wait timeout = 60s.");
                        // One 60000 ms deadline covers both connection waits, so the ".1" wait
                        // only gets what is left of the minute. On expiry WaitForConnectionAsync
                        // throws OperationCanceledException, which is caught below, and the next
                        // pass rebuilds the pipes.
                        waitTimeoutSrc = new CancellationTokenSource(60000);

                        LogManager.Log("Wait channel.2 to be connected", LogManager.LogLevel.Critical);
                        // The client must open ".2" before ".1", because ".1" is not waited on
                        // until the ".2" caller has passed verification.
                        await replyPipe.WaitForConnectionAsync(waitTimeoutSrc.Token);

                        if (!replyPipe.IsConnected)
                        {
                            LogManager.Log("Can't connect channel.2", LogManager.LogLevel.Critical);
                            continue;
                        }
                        else
                            LogManager.Log("Connected to channel.2!");

                        pipe_caller_pid = GetNamedPipeClientProcID(replyPipe);
                        LogManager.Log($"replyPipe GetNamedPipeClientProcID = {pipe_caller_pid}");

                        // A rejected caller makes the loop continue. The next pass disconnects and
                        // disposes both pipes, dropping that client.
                        if (chkCaller && !ModuleChecker.PipeClientModuleVerification(pipe_caller_pid))
                        {
                            LogManager.Log("Bad connection!", LogManager.LogLevel.Critical);
                            continue;
                        }

                        LogManager.Log("Wait channel.1 to be connected", LogManager.LogLevel.Critical);
                        // Waits on the same token, so a client that took 50 s to open ".2" has
                        // about 10 s left to open ".1".
                        await serverPipe.WaitForConnectionAsync(waitTimeoutSrc.Token);
                        if (serverPipe.IsConnected)
                        {
                            LogManager.Log("Connected to channel.1", LogManager.LogLevel.Critical);
                            // Overwrites the ".2" client's id, so replies carry the id of the
                            // process that opened the request pipe.
                            pipe_caller_pid = GetNamedPipeClientProcID(serverPipe);
                            LogManager.Log($"serverPipe GetNamedPipeClientProcID = {pipe_caller_pid}");
                            if (chkCaller && !ModuleChecker.PipeClientModuleVerification(pipe_caller_pid))
                            {
                                LogManager.Log("Bad connection!", LogManager.LogLevel.Critical);
                                continue;
                            }
                        }
                        else
                        {
                            LogManager.Log("Can't connect channel.1", LogManager.LogLevel.Critical);
                            continue;
                        }

                        // Packet loop: one header per pass, then an optional body, then dispatch.
                        // It ends on disconnect, cancellation, a bad marker or StopPipe.
                        while (serverPipe.IsConnected)
                        {
                            if (serverPipe_cts.Token.IsCancellationRequested)
                                break;

                            try
                            {
                                if (GlobalVariable.isDebugLog)
                                    LogManager.Log("serverPipe.ReadAsync() ...", LogManager.LogLevel.Critical);

                                Array.Clear(recvHeader, 0, recvHeader.Length);
                                // Reads up to 12 bytes and returns early only if the stream ends.
                                // A cancelled token makes it throw OperationCanceledException,
                                // which the catch below swallows, and the check at the top of the
                                // loop then breaks.
                                await ReadPipeAsync(serverPipe, recvHeader, PipeHeaderLength, serverPipe_cts.Token);
                                // A closed pipe shows up as an early return from ReadPipeAsync, so
                                // this check separates end of session from a full header.
                                if (!serverPipe.IsConnected)
                                {
                                    serverPipe.Flush();
                                    break;
                                }
                            }
                            catch (Exception ex)
                            {
                                LogManager.Log($"Exception: {ex.Message}", LogManager.LogLevel.Exception);
                                // After a read error the loop goes back to check connection and
                                // cancellation. A broken pipe or a cancelled token ends the
                                // session on that next pass.
                                continue;
                            }

                            //Part 1 - Header Check.
                            if (recvHeader[0] != PipeHeader)
                            {
                                LogManager.Log($"Invalid Header[0] {recvHeader[0]}. Disconnect it.");
                                // Breaking ends the session. The outer loop then tears down both
                                // pipes, and the client has to connect again.
                                break;
                            }

                            // A keep-alive is header only. No body is read and no reply is sent.
                            if (recvHeader[1] == (byte)PacketType.KeepAlive)
                            {
                                LogManager.Log("Header[1] = KeepAlive.");
                                continue;
                            }

                            var cmd = ConnectionCommand.UnknownCmd;
                            int ticket = 0, packetlen = 0;
                            byte[] packetBody = null;

                            if (recvHeader[1] == (byte)PacketType.SendCommand)
                            {
                                // Example: header bytes 1C E3 00 01 | 05 00 00 00 | 20 00 00 00 on
                                // a little-endian machine give ticket 5, command CreateWebsocket
                                // and a 32-byte body.
                                ticket = BitConverter.ToInt32(recvHeader, 4);
                                packetlen = BitConverter.ToInt32(recvHeader, 8);
                                LogManager.Log($"Get PacketType.SendCommand 0xE3 with length = {packetlen}");

                                packetBody = null;
                                cmd = (ConnectionCommand)recvHeader[3];
                                // A zero or negative length leaves packetBody null. The handlers
                                // log that as a null request and reply with result 0.
                                if (packetlen > 0)
                                {
                                    // The allocation is sized straight from the header, and the
                                    // read below waits until that many bytes arrive or the pipe
                                    // closes.
                                    packetBody = new byte[packetlen];
                                    try
                                    {
                                        await ReadPipeAsync(serverPipe, packetBody, packetlen, serverPipe_cts.Token);
                                        if (!serverPipe.IsConnected)
                                        {
                                            serverPipe.Flush();
                                            break;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        LogManager.Log($"Exception: {ex.Message}", LogManager.LogLevel.Exception);
                                        // A failed body read drops the command without sending any
                                        // reply for its ticket.
                                        continue;
                                    }
                                }

                                LogManager.Log($"Receive ConnectionCommand = {cmd} (0x{((byte)cmd).ToString("X2")}), " +
                                    $"request len = {packetlen}", LogManager.LogLevel.Critical);

                                // Known commands run on the thread pool so the loop can read the
                                // next header at once. Replies can therefore arrive out of order,
                                // and the client matches them by ticket.
                                if (_cmdMap.ContainsKey(cmd))
                                {
                                    Task task = Task.Run(async () =>
                                    {
                                        try
                                        {
                                            // The handler exceptions are caught here because the
                                            // task is only waited on with a timeout and never
                                            // observed otherwise.
                                            await _cmdMap[cmd](replyPipe, pipe_caller_pid, ticket, packetBody, serverPipe_cts);
                                        }
                                        catch (Exception ex)
                                        {
                                            LogManager.Log($"Exception: {ex.Message}", LogManager.LogLevel.Exception);
                                        }
                                    });
                                    tasksPool.Add(task);
                                }
                                else
                                {
                                    LogManager.Log("Invalid ConnectionCommand", LogManager.LogLevel.Critical);
                                    // Runs on the read loop itself, so the next header is not read
                                    // until this reply is written.
                                    await ReplyCommand(replyPipe, pipe_caller_pid, ticket, 0, null, serverPipe_cts);
                                }
                            }
                            else if (recvHeader[1] == (byte)PacketType.StopPipe)
                            {
                                LogManager.Log("Get PacketType.StopPipe", LogManager.LogLevel.Critical);
                                // The client asked to stop. After breaking out, the flag makes the
                                // session end throw, and the whole process exits.
                                active_exit = true;
                                break;
                            }
                            else
                                LogManager.Log($"Invalid PacketType = {recvHeader[1].ToString("X2")}", LogManager.LogLevel.Critical);
                        }

                        waitTimeoutSrc = null;
                    }
                    catch (OperationCanceledException ex)
                    {
                        LogManager.Log($"OperationCanceledException: {ex.Message}", LogManager.LogLevel.Exception);
                    }
                    catch (Exception ex)
                    {
                        LogManager.Log($"Exception: {ex.Message}", LogManager.LogLevel.Exception);
                    }

                    // Gives running handlers up to 10 s to write their replies before the pipes
                    // are disposed. WaitAll with a timeout returns false on expiry instead of
                    // throwing.
                    Task.WaitAll(tasksPool.ToArray(), 10000); // wait all task finished, max wait time 10s.

                    // A StopPipe exit closes both pipes and throws. The continuation then logs the
                    // message and exits with 0x100.
                    if (active_exit)
                    {
                        StopPipeServer(serverPipe);
                        StopPipeServer(replyPipe);
                        throw new Exception("AGENT_EXIT_TYPE1");
                    }

                    // Cancellation from Stop or from a newer StartPipeServer call closes this
                    // loop's pipes and leaves through the throw below.
                    if (serverPipe_cts.IsCancellationRequested)
                    {
                        StopPipeServer(serverPipe);
                        StopPipeServer(replyPipe);
                        break;  // exit while
                    }
                }

                LogManager.Log("Exit pipe_server task.");
                // Reached after a failed service check, a changed service id or cancellation.
                // Throwing faults the task so HandleError ends the process.
                throw new Exception("AGENT_EXIT_TYPE2");

            }, serverPipe_cts.Token).ContinueWith((failedTask) =>
            {
                HandleError(failedTask);
            },
            TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Reads until count bytes have arrived or the pipe is closed.
        /// </summary>
        private static async Task ReadPipeAsync(NamedPipeServerStream pipe, byte[] buffer, int count, CancellationToken token)
        {
            // Example: with count 12, reads of 5 and then 7 bytes fill the buffer. If the second
            // read returns 0 the loop stops with 5 bytes, and only the caller's IsConnected check
            // reveals the short read.
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = await pipe.ReadAsync(buffer, read, count - read, token)) == 0)
                    break;
            }
        }

        /// <summary>
        /// Flushes and disconnects a connected pipe, then disposes it. A failed flush is logged and
        /// disconnection still goes ahead, and any other failure is logged rather than thrown, so
        /// teardown never stops the server loop.
        /// </summary>
        private void StopPipeServer(NamedPipeServerStream pipeServer)
        {
            if (pipeServer != null)
            {
                try
                {
                    if (pipeServer.IsConnected)
                    {
                        try
                        {
                            pipeServer.Flush();
                        }
                        catch (Exception ex)
                        {
                            LogManager.Log($"Exception: {ex.Message}", LogManager.LogLevel.Exception);
                        }
                        pipeServer.Disconnect();
                    }
                    pipeServer.Dispose();
                    pipeServer = null;
                }
                catch (Exception ex)
                {
                    LogManager.Log($"Exception: {ex.Message}", LogManager.LogLevel.Exception);
                }
            }
        }

        /// <summary>
        /// Logs every inner exception of the faulted task, then ends the process with exit code
        /// 0x100 whatever the cause.
        /// </summary>
        private void HandleError(Task task)
        {
            if (task != null)
            {
                foreach (var e in task.Exception.InnerExceptions)
                    LogManager.Log($"HandleError: {e.Message}", LogManager.LogLevel.Critical);
            }

            LogManager.Log("agent_exit - Code = 0x100", LogManager.LogLevel.Critical);
            // Environment.Exit ends the process at once, including running handlers and transfer
            // tasks.
            Environment.Exit(0x100);
        }

        /// <summary>
        /// Returns true only when the Windows service reports Running. Any other state, or any
        /// exception such as the service not being installed, gives false.
        /// </summary>
        public bool IsLinkServiceRunning()
        {
            try
            {
                using (ServiceController service = new ServiceController("BRIVERIALinkNear"))
                {
                    if (service.Status == ServiceControllerStatus.Running)
                        return true;
                    else
                        return false;
                }
            }
            catch (Exception ex)
            {
                LogManager.Log($"Message = {ex.Message}, StackTrace = {ex.StackTrace}", LogManager.LogLevel.Exception);
            }

            return false;
        }

        /// <summary>
        /// The first call records the id of the first process in the returned array and succeeds.
        /// Later calls succeed only while some process with that name still has the recorded id. No
        /// matching process gives false, and with several processes the array order decides which
        /// id is kept.
        /// </summary>
        public bool CheckLinkServicePid()
        {
            bool pid_res = false;
            Process[] processes = Process.GetProcessesByName("BriveriaLinkNear");
            try
            {
                foreach (Process p in processes)
                {
                    if (_linkServicePid == 0)
                    {
                        _linkServicePid = p.Id;
                        pid_res = true;
                        break;
                    }

                    if (p.Id == _linkServicePid)
                    {
                        pid_res = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Log($"Message = {ex.Message}, StackTrace = {ex.StackTrace}", LogManager.LogLevel.Exception);
            }

            return pid_res;
        }

        /// <summary>
        /// Returns false only when no process with the given name is found. An exception while
        /// checking leaves the result at true.
        /// </summary>
        public bool CheckMyBriveriaExist()
        {
            bool pid_res = true;
            Process[] processes = Process.GetProcessesByName("BriveriaMyBRIVERIA");

            try
            {
                if (processes.Count() == 0)
                {
                    LogManager.Log("MyBRIVERIA UI not exist");
                    pid_res = false;
                }
            }
            catch (Exception ex)
            {
                LogManager.Log($"Message = {ex.Message}, StackTrace = {ex.StackTrace}", LogManager.LogLevel.Exception);
            }
            return pid_res;
        }

        /// <summary>
        /// Example: ticket 5, result 1, a 10-byte reply and client id 4321 produce 1C E2 01 01 | 05
        /// 00 00 00 | 0A 00 00 00 | E1 10 00 00 on a little-endian machine, followed by the 10
        /// payload bytes. Only the low byte of result is sent.
        /// </summary>
        private async Task<bool> ReplyCommand(NamedPipeServerStream pss, int cpid, int ticket,
            uint result, byte[] reply, CancellationTokenSource cts)
        {
            bool ret = false;
            List<byte> header = new List<byte>();
            try
            {
                header.Add(PipeHeader);
                header.Add((byte)PacketType.Reply);
                header.Add(PipeCmdVersion);
                header.Add((byte)result);
                header.AddRange(BitConverter.GetBytes(ticket));
                int reply_len = (reply == null ? 0 : reply.Length);
                header.AddRange(BitConverter.GetBytes(reply_len));
                header.AddRange(BitConverter.GetBytes(cpid));
            }
            catch (Exception ex)
            {
                LogManager.Log("Exception: " + ex.Message, LogManager.LogLevel.Exception);
                return ret;
            }

            // The header write does not take the cancellation token, but the payload write does. A
            // cancelled source can therefore leave a header on the pipe without its payload.
            await _outgoingPipeLock.WaitAsync();
            try
            {
                await pss.WriteAsync(header.ToArray(), 0, PipeReplyHeaderLength);

                if (reply != null && reply.Length > 0)
                    await pss.WriteAsync(reply, 0, reply.Length, cts.Token);

                ret = true;
            }
            catch (Exception ex)
            {
                LogManager.Log("Exception: " + ex.Message, LogManager.LogLevel.Exception);
            }

            // Released after the catch, so the semaphore is freed whether or not a write failed.
            _outgoingPipeLock.Release();

            // True only when the header and any payload were both written.
            return ret;
        }

        /// <summary>
        /// Same 16-byte layout as ReplyCommand, but typed UpdateInfo. Task events call it with
        /// client id 0 and the ticket of the request that created the task, which ties unsolicited
        /// updates to that request.
        /// </summary>
        private async Task<bool> UpdateInfoCommand(NamedPipeServerStream pss, int cpid, int ticket,
            uint result, byte[] reply, CancellationTokenSource cts)
        {
            bool ret = false;
            List<byte> header = new List<byte>();
            try
            {
                header.Add(PipeHeader);
                header.Add((byte)PacketType.UpdateInfo);
                header.Add(PipeCmdVersion);
                header.Add((byte)result);
                header.AddRange(BitConverter.GetBytes(ticket));
                int reply_len = (reply == null ? 0 : reply.Length);
                header.AddRange(BitConverter.GetBytes(reply_len));
                header.AddRange(BitConverter.GetBytes(cpid));
            }
            catch (Exception ex)
            {
                LogManager.Log("UpdateInfoCommand Exception: " + ex.Message, LogManager.LogLevel.Exception);
                return ret;
            }

            await _outgoingPipeLock.WaitAsync();
            try
            {
                await pss.WriteAsync(header.ToArray(), 0, PipeReplyHeaderLength);

                if (reply != null && reply.Length > 0)
                    await pss.WriteAsync(reply, 0, reply.Length, cts.Token);

                ret = true;
            }
            catch (Exception ex)
            {
                LogManager.Log("UpdateInfoCommand Exception: " + ex.Message, LogManager.LogLevel.Exception);
            }

            _outgoingPipeLock.Release();

            return ret;
        }

        /// <summary>
        /// Parses the create request and decides whether to update, replace or create a transfer
        /// task. A new task gets P2P info, a relay connection and event handlers that push state
        /// updates. A reply is always sent, with result 0 if parsing or any later step throws.
        /// </summary>
        private async Task<bool> DoCreateWebsocketCmdAsync(NamedPipeServerStream pss, int cpid, int ticket, byte[] request, CancellationTokenSource cts)
        {
            uint uPostReplyResult = 0;
            byte[] postReply = null;

            try
            {
                if (request != null)
                {
                    string jsonRequest = Encoding.UTF8.GetString(request);
                    JObject jRoot = JObject.Parse(jsonRequest);
                    // The log copy has Ticket masked, while the original jRoot keeps the real
                    // value for the connection call.
                    JObject jLog = (JObject)jRoot.DeepClone();
                    if (jLog.Property("Ticket") != null)
                        jLog["Ticket"] = "***";
                    LogManager.Log("jsonRequest: " + jLog.ToString(Formatting.None), LogManager.LogLevel.Critical);
                    // A property of the wrong JSON type makes these explicit casts throw, which
                    // the outer catch turns into a result-0 reply.
                    ulong requestId = jRoot.Property("RequestId")?.Value != null ? (ulong)jRoot.Property("RequestId").Value : 0;
                    string wsServerUrl = jRoot.Property("WsServerUrl")?.Value.ToString();
                    string wsTicket = jRoot.Property("Ticket")?.Value.ToString();
                    string deviceId = jRoot.Property("DeviceId")?.Value.ToString();
                    string deviceModel = jRoot.Property("DeviceModel")?.Value.ToString();
                    bool isProvider = jRoot.Property("IsProvider")?.Value != null ? (bool)jRoot.Property("IsProvider").Value : false;

                    LocalDeviceInfo localDeviceInfo = new LocalDeviceInfo
                    {
                        requestId = requestId,
                        pairCode = jRoot.Property("PairCode")?.Value.ToString(),
                        functionType = jRoot.Property("WsFunction")?.Value != null ? (int)jRoot.Property("WsFunction").Value : 0,
                        isSender = jRoot.Property("IsSender")?.Value != null ? (bool)jRoot.Property("IsSender").Value : false,
                        deviceId = deviceId,
                        deviceModel = deviceModel,
                        deviceName = jRoot.Property("DeviceName")?.Value.ToString(),
                        osVersion = jRoot.Property("OsVersion")?.Value.ToString(),
                        serviceVersion = jRoot.Property("ServiceVersion")?.Value.ToString(),
                        appVersion = jRoot.Property("AppVersion")?.Value.ToString(),
                        tcpPort = jRoot.Property("TcpPort")?.Value != null ? (ushort)jRoot.Property("TcpPort").Value : (ushort)0,
                        wifidirecTcpport = jRoot.Property("WifidirectTcpPort")?.Value != null ? (ushort)jRoot.Property("WifidirectTcpPort")?.Value : (ushort)0,
                        wifidirecDevicename = jRoot.Property("WifidirectDeviceName")?.Value.ToString(),
                    };

                    // Outcomes: RequestId 0 creates nothing and replies 0. An existing id with the
                    // same PairCode replies 1 after replacing the device info if the task is still
                    // Inited, and 0 otherwise. An existing id with another PairCode closes that
                    // task and builds a new one, and an unknown id builds a new one.
                    bool isNewTask = false;
                    if (requestId != 0)
                    {
                        if (_fileTransferReqsList.ContainsKey(requestId))
                        {
                            if (_fileTransferReqsList[requestId]._localDeviceInfo.pairCode == localDeviceInfo.pairCode)
                            {
                                if (_fileTransferReqsList[requestId].TaskCurrentState == (int)Task_State.Inited)
                                {
                                    _fileTransferReqsList[requestId]._localDeviceInfo = localDeviceInfo;
                                    uPostReplyResult = 1;
                                }
                                else
                                    uPostReplyResult = 0;
                            }
                            else
                            {
                                _fileTransferReqsList[requestId].ActiveClose((int)CaseType.PairCodeNotMatchCase, "DoCreateWebsocketCmdAsync");
                                isNewTask = true;
                            }
                        }
                        else
                            isNewTask = true;
                    }
                    else
                        LogManager.Log("requestId is 0", LogManager.LogLevel.Critical);

                    if (isNewTask)
                    {
                        StunLocalInfo stunInfo = null;
                        P2pInfo localP2pInfo = null;

                        // Reuses a pooled STUN result when one exists. In that case stunInfo stays
                        // null, so this result is never returned to the pool later.
                        lock (_stunLocalInfoList)
                        {
                            if (_stunLocalInfoList.Count() > 0)
                            {
                                localP2pInfo = _stunLocalInfoList[0].GetP2pInfo();
                                _stunLocalInfoList.RemoveAt(0);
                            }
                        }
                        if (localP2pInfo == null)
                        {
                            await Task.Run(async () =>
                            {
                                try
                                {
                                    // The URL is fetched only when none is cached yet. Otherwise
                                    // the cached one is used as it is.
                                    if (string.IsNullOrEmpty(_stunServerURL))
                                    {
                                        var isCN = (GlobalVariable.currentRegionCode == "CN");
                                        if (isCN != _isCN || (string.IsNullOrEmpty(_stunServerURL)))
                                        {
                                            _isCN = isCN;
                                            _stunServerURL = GetStunServer();
                                            LogManager.Log($"Update stun url: {_stunServerURL}");
                                        }
                                    }

                                    // Up to three attempts. stunInfo is kept only on success so
                                    // the Disposed handler can return it to the pool if the task
                                    // never uses it.
                                    for (int loop = 0; loop < 3; loop++)
                                    {
                                        stunInfo = new StunLocalInfo();
                                        if (await stunInfo.Create(_stunServerURL))
                                        {
                                            localP2pInfo = stunInfo.GetP2pInfo();
                                            break;
                                        }
                                        else
                                            stunInfo = null; //reset
                                    }

                                    // After three failures localP2pInfo stays null, and the task
                                    // is still created without P2P info.
                                    if (stunInfo == null) // create stun info 3 times but still fail
                                    {
                                        LogManager.Log("CreateStunLocalInfo failed");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogManager.Log($"Exception: {ex.Message}", LogManager.LogLevel.Exception);
                                }
                            });
                        }

                        // Each task gets its own relay connector and proxy channel. The Disposed
                        // handler below disposes and closes them.
                        var wsRelayConnector = new WebSocketRelayConnector();
                        var proxyChannel = new SocketProxyChannel(wsRelayConnector);
                        var serverURL = _isCN ? _cnServerURL : _wwServerURL;
                        // 256 * 1024 = 262144 is passed as the task's size argument.
                        var new_task = new FileTransferTask(localDeviceInfo, serverURL,
                            localP2pInfo, proxyChannel, 256 * 1024);

                        new_task.TaskStateChanged += async (s, e) =>
                        {
                            // For provider tasks, each entry into CHANNEL_CONNECTED starts a
                            // watcher that polls every 10 s. ActiveClose is first called when
                            // count reaches 37, after about 370 s in that state, and again on
                            // every later poll while the state holds.
                            if (isProvider && new_task.TaskCurrentState == (int)TaskState.CHANNEL_CONNECTED)
                            {
                                Task.Run(async () =>
                                {
                                    LogManager.Log("Check websocket connection thread In");
                                    var count = 0;
                                    while (!new_task.IsStopped &&
                                    new_task.TaskCurrentState == (int)TaskState.CHANNEL_CONNECTED)
                                    {
                                        if (count > 36) // 3min
                                        {
                                            LogManager.Log("Socket timeout, close sender connections");
                                            new_task.ActiveClose((int)CaseType.CheckConnectionTimeout,
                                                "DoCreateWebsocketCmdAsync");
                                        }
                                        Thread.Sleep(10 * 1000); //10sec
                                        count++;
                                    }
                                    LogManager.Log("Check websocket connection thread Out");
                                });
                            }

                            // Each state change of a running task is reported to the client. It
                            // uses cpid 0 and the original ticket, and it reads the replyPipe
                            // field at send time, so after a reconnect the update goes to the new
                            // session.
                            if (!new_task.IsStopped)
                            {
                                LogManager.Log($"Send UpdateInfoCommand, state:{new_task.TaskCurrentState}", LogManager.LogLevel.Critical);

                                try
                                {
                                    var updateInfo = new UpdateTaskInfo
                                    {
                                        RequestId = localDeviceInfo.requestId,
                                        PairCode = localDeviceInfo.pairCode,
                                        FunctionType = localDeviceInfo.functionType,
                                        IsSender = localDeviceInfo.isSender,
                                        DeviceName = new_task._targetDeviceInfo.DeviceName,
                                        TaskState = new_task.TaskCurrentState,
                                        TaskSocketType = new_task.TaskSocketType,
                                        PlatformType = new_task._targetDeviceInfo.DevicePlatform,
                                        DeviceType = new_task._targetDeviceInfo.DeviceType,
                                        LocalSocketType = new_task.LocalSocketType,
                                        TargetSocketType = new_task.TargetSocketType,
                                        wifidirecDevicename = new_task._targetDeviceInfo.wifidirecDevicename,
                                        wifidirecTcpport = new_task._targetDeviceInfo.wifidirecTcpport,
                                        wifidirectFailReason = new_task._wifiDirectTargetFailReason
                                    };

                                    var replyJSON = JsonSerializerRelay.ToJSON(updateInfo);
                                    var reply = Encoding.UTF8.GetBytes(replyJSON);
                                    await UpdateInfoCommand(replyPipe, 0, ticket, 1, reply, serverPipe_cts);
                                }
                                catch (Exception ex)
                                {
                                    LogManager.Log("Exception: " + ex.Message, LogManager.LogLevel.Exception);
                                }
                            }
                        };

                        // Cleanup when a task is disposed: close its connections, drop its map
                        // entry and possibly return its STUN result to the pool. Unless the task
                        // closed actively, it also tells the client the final state.
                        new_task.Disposed += async (object s, EventArgs e) =>
                        {
                            try
                            {
                                proxyChannel?.Dispose();
                                if (wsRelayConnector?.State != WebSocketState.Closed)
                                    wsRelayConnector?.Close();
                                LogManager.Log($"Remove task requestId:{localDeviceInfo.requestId}");
                                _fileTransferReqsList.TryRemove(localDeviceInfo.requestId, out _);


                                // A STUN result goes back to the pool only for sender tasks that
                                // never used their P2P info and that created a fresh result rather
                                // than taking a pooled one.
                                if (localDeviceInfo.isSender && !new_task.P2pInfoUsed && stunInfo != null)
                                {
                                    LogManager.Log("Add not used stun info");
                                    lock (_stunLocalInfoList)
                                        _stunLocalInfoList.Add(stunInfo);
                                }

                                //  Active close request
                                if (new_task.IsActiveClose)
                                    return;

                                var updateInfo = new UpdateTaskInfo
                                {
                                    RequestId = localDeviceInfo.requestId,
                                    PairCode = localDeviceInfo.pairCode,
                                    FunctionType = localDeviceInfo.functionType,
                                    IsSender = localDeviceInfo.isSender,
                                    DeviceName = new_task._targetDeviceInfo.DeviceName,
                                    TaskState = new_task.SendingRequest ? (int)TaskState.CLOSE_SOCKET_MANUAL : (int)TaskState.CLOSED_BY_PEER,
                                    TaskSocketType = new_task.TaskSocketType,
                                    PlatformType = new_task._targetDeviceInfo.DevicePlatform,
                                    DeviceType = new_task._targetDeviceInfo.DeviceType,
                                    LocalSocketType = new_task.LocalSocketType,
                                    TargetSocketType = new_task.TargetSocketType,
                                    wifidirecDevicename = new_task._targetDeviceInfo.wifidirecDevicename,
                                    wifidirecTcpport = new_task._targetDeviceInfo.wifidirecTcpport,
                                    wifidirectFailReason = new_task._wifiDirectTargetFailReason
                                };

                                LogManager.Log($"Send UpdateInfoCommand, CloseTask", LogManager.LogLevel.Critical);
                                var replyJSON = JsonSerializerRelay.ToJSON(updateInfo);
                                var reply = Encoding.UTF8.GetBytes(replyJSON);
                                await UpdateInfoCommand(replyPipe, 0, ticket, 1, reply, serverPipe_cts);
                            }
                            catch (Exception ex)
                            {
                                LogManager.Log("Exception: " + ex.Message, LogManager.LogLevel.Exception);
                            }
                        };

                        ((IDictionary<ulong, FileTransferTask>)_fileTransferReqsList).Add(requestId, new_task);

                        // The connection result is only logged. The reply below reports 1 whether
                        // or not the WebSocket connected.
                        bool result = await wsRelayConnector.CreateWebSocketConnectionAsync(
                            wsServerUrl, deviceId, deviceModel, wsTicket);

                        new_task.Init();

                        LogManager.Log($"result: {result}", LogManager.LogLevel.Critical);
                        uPostReplyResult = 1;
                    }
                }
                else
                    LogManager.Log("jsonRequest is null", LogManager.LogLevel.Critical);
            }
            catch (Exception ex)
            {
                LogManager.Log($"Exception: {ex.Message}", LogManager.LogLevel.Exception);
            }

            // Always sends exactly one reply for the ticket with no payload. Result 0 is kept when
            // an exception occurred before uPostReplyResult was set.
            return await ReplyCommand(pss, cpid, ticket, uPostReplyResult, postReply, cts);
        }

        /// <summary>
        /// RequestId is required, and a missing property throws and gives result 0. An unknown id
        /// still replies 1 with an empty string, which becomes a zero-length payload, so only the
        /// header is written.
        /// </summary>
        private async Task<bool> DoGetWebsocketDeviceInfoCmdAsync(NamedPipeServerStream pss, int cpid, int ticket, byte[] request, CancellationTokenSource cts)
        {
            uint uPostReplyResult = 0;
            byte[] postReply = null;

            try
            {
                if (request != null)
                {
                    string result = string.Empty;
                    string jsonRequest = Encoding.UTF8.GetString(request);
                    LogManager.Log("jsonRequest: " + jsonRequest, LogManager.LogLevel.Critical);

                    JObject jRoot = JObject.Parse(jsonRequest);
                    ulong requestId = (ulong)jRoot.Property("RequestId").Value;

                    if (_fileTransferReqsList.ContainsKey(requestId))
                    {
                        result = _fileTransferReqsList[requestId].GetTargetDeviceInfo();
                        LogManager.Log($"result: {result}", LogManager.LogLevel.Critical);
                    }
                    else
                        LogManager.Log($"Cannot find task by requestId:{requestId}");

                    postReply = Encoding.UTF8.GetBytes(result);
                    uPostReplyResult = 1;
                }
                else
                    LogManager.Log("jsonRequest is null", LogManager.LogLevel.Critical);
            }
            catch (Exception ex)
            {
                LogManager.Log($"Exception: {ex.Message}", LogManager.LogLevel.Exception);
            }

            return await ReplyCommand(pss, cpid, ticket, uPostReplyResult, postReply, cts);
        }

        /// <summary>
        /// Result 1 only when a non-zero RequestId names a live task, which is then closed with the
        /// CleanTask case. Its own Disposed handler does the rest of the cleanup.
        /// </summary>
        private async Task<bool> DoCleanTaskCmdAsync(NamedPipeServerStream pss, int cpid, int ticket, byte[] request, CancellationTokenSource cts)
        {
            uint uPostReplyResult = 0;
            byte[] postReply = null;

            try
            {
                if (request != null)
                {
                    string jsonRequest = Encoding.UTF8.GetString(request);
                    LogManager.Log("jsonRequest: " + jsonRequest, LogManager.LogLevel.Critical);

                    JObject jRoot = JObject.Parse(jsonRequest);
                    ulong requestId = (ulong)jRoot.Property("RequestId").Value;

                    if (requestId != 0 && _fileTransferReqsList.ContainsKey(requestId))
                    {
                        _fileTransferReqsList[requestId].ActiveClose((int)CaseType.CleanTask, "DoCleanTaskCmdAsync");
                        uPostReplyResult = 1;
                    }
                    else
                        LogManager.Log($"Cannot find task by requestId:{requestId}");
                }
                else
                    LogManager.Log("jsonRequest is null", LogManager.LogLevel.Critical);
            }
            catch (Exception ex)
            {
                LogManager.Log($"Exception: {ex.Message}", LogManager.LogLevel.Exception);
            }

            return await ReplyCommand(pss, cpid, ticket, uPostReplyResult, postReply, cts);
        }
        /// <summary>
        /// Stores the region code globally, as null when the property is missing. The STUN URL is
        /// refetched only when the network is available and either the CN flag changes or no URL is
        /// cached. Example: "CN" arriving while _isCN is false sets it true and fetches from the CN
        /// server.
        /// </summary>
        private async Task<bool> DoUpdateRegionCodeCmdAsync(NamedPipeServerStream pss, int cpid, int ticket, byte[] request, CancellationTokenSource cts)
        {
            uint uPostReplyResult = 0;
            byte[] postReply = null;

            try
            {
                if (request != null)
                {
                    string jsonRequest = Encoding.UTF8.GetString(request);
                    LogManager.Log("jsonRequest: " + jsonRequest, LogManager.LogLevel.Critical);

                    JObject jRoot = JObject.Parse(jsonRequest);
                    GlobalVariable.currentRegionCode = jRoot.Property("RegionCode")?.Value.ToString();

                    if (netEventHelper.IsAvailable)
                    {
                        var isCN = (GlobalVariable.currentRegionCode == "CN");
                        if (isCN != _isCN || (string.IsNullOrEmpty(_stunServerURL)))
                        {
                            _isCN = isCN;
                            _stunServerURL = GetStunServer();
                            LogManager.Log($"Update stun url: {_stunServerURL}");
                        }
                    }
                    // Replies 1 even when the network is down and the STUN URL was left unchanged.
                    uPostReplyResult = 1;
                }
                else
                    LogManager.Log("jsonRequest is null", LogManager.LogLevel.Critical);
            }
            catch (Exception ex)
            {
                LogManager.Log($"Exception: {ex.Message}", LogManager.LogLevel.Exception);
            }

            return await ReplyCommand(pss, cpid, ticket, uPostReplyResult, postReply, cts);
        }

        /// <summary>
        /// All three properties are required, and a missing one throws and gives result 0. The
        /// reply waits until the task's StartSendTypeAsync has completed.
        /// </summary>
        private async Task<bool> DoSendStartSendTypeCmdAsync(NamedPipeServerStream pss, int cpid, int ticket, byte[] request, CancellationTokenSource cts)
        {
            uint uPostReplyResult = 0;
            byte[] postReply = null;

            try
            {
                if (request != null)
                {
                    string jsonRequest = Encoding.UTF8.GetString(request);
                    LogManager.Log("jsonRequest: " + jsonRequest, LogManager.LogLevel.Critical);
                    JObject jRoot = JObject.Parse(jsonRequest);

                    ulong requestId = (ulong)jRoot.Property("RequestId").Value;
                    int startSendType = (int)jRoot.Property("StartSendType").Value;
                    int wifiDirectFailReason = (int)jRoot.Property("wifidirectFailReason").Value;

                    if (requestId != 0 && _fileTransferReqsList.ContainsKey(requestId))
                    {
                        await _fileTransferReqsList[requestId].StartSendTypeAsync(startSendType, wifiDirectFailReason);
                        uPostReplyResult = 1;
                    }
                    else
                        LogManager.Log($"Cannot find task by requestId:{requestId}");
                }
                else
                    LogManager.Log("jsonRequest is null", LogManager.LogLevel.Critical);
            }
            catch (Exception ex)
            {
                LogManager.Log($"Exception: {ex.Message}", LogManager.LogLevel.Exception);
            }

            return await ReplyCommand(pss, cpid, ticket, uPostReplyResult, postReply, cts);
        }

        /// <summary>
        /// An empty value means no STUN URL is known yet. The create handler, the region handler
        /// and the network handler fetch one when they see it empty.
        /// </summary>
        private string _stunServerURL = "";
        /// <summary>
        /// Base URLs for the two regions. _isCN picks between them both for STUN lookups and for
        /// new transfer tasks.
        /// </summary>
        private string _wwServerURL = "https://us-traffic.example";
        private string _cnServerURL = "https://cn-portal.example";
        private bool _isCN = false;

        /// <summary>
        /// Sends the stunserver command URL for the current region through the native helper. It
        /// expects JSON whose HttpStatusCode is "200" and whose DataContent object has a Host, and
        /// returns that Host. Any other reply or any exception returns an empty string, so the next
        /// caller tries again.
        /// </summary>
        private string GetStunServer()
        {
            var url = "";
            try
            {
                var serverURL = _isCN ? _cnServerURL : _wwServerURL;
                JObject jObject = new JObject
                {
                    ["CmdUrl"] = $"{serverURL}/wscmd/stunserver"
                };

                var stunServerJson = DLLMethodManager.BRIVERIADisposableBindCMD((int)DLLMethodManager.DisposableBindCommand.GetStunServer, jObject.ToString(Formatting.None));
                // A null reply is treated as empty, so the parse below is skipped.
                if (stunServerJson == null) stunServerJson = string.Empty;

                if (stunServerJson != string.Empty)
                {
                    JObject wwStunJson = JObject.Parse(stunServerJson);
                    // The string conversion makes both a numeric 200 and a string "200" match.
                    if (((string)wwStunJson.Property("HttpStatusCode").Value).ToString() == "200")
                    {
                        JToken dataToken = wwStunJson.Property("DataContent").Value;
                        if (dataToken.Type == JTokenType.Object && ((JObject)dataToken).ContainsKey("Host"))
                        {
                            url = ((string)((JObject)dataToken).Property("Host").Value).ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Log("Exception: " + ex.Message + ", StackTrace: " + ex.StackTrace, LogManager.LogLevel.Exception);
            }
            return url;
        }

        /// <summary>
        /// Static, and assigned on the pool thread started by the constructor.
        /// DoUpdateRegionCodeCmdAsync reads IsAvailable from it.
        /// </summary>
        private static NetworkEventHelper netEventHelper = null;
        /// <summary>
        /// When the network comes up, the STUN URL is refetched if the region flag changed or none
        /// is cached. On any change, up or down, the STUN pool is emptied so results gathered
        /// before the change are not handed to new tasks.
        /// </summary>
        public void NetworkEventHandler(object sender, bool e)
        {
            LogManager.Log($"Network Status: {e}");
            if (e)
            {
                var isCN = (GlobalVariable.currentRegionCode == "CN");
                if (isCN != _isCN || (string.IsNullOrEmpty(_stunServerURL)))
                {
                    _isCN = isCN;
                    _stunServerURL = GetStunServer();
                    LogManager.Log($"Update stun url: {_stunServerURL}");
                }
            }

            lock (_stunLocalInfoList)
                _stunLocalInfoList.Clear();
        }
    }
}
