/*
 * Defines the byte codes and constants of a named-pipe message protocol, plus two static handler
 * slots, a reply handler and a per-command handler table, which stay null until assigned
 * elsewhere.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace WebsocketConnection
{
    public class Commands
    {
        public enum PacketType : byte
        {
            /// <summary>
            /// Reply and SendCommand take 0xE2 and 0xE3 implicitly; 0xE4 is unassigned because
            /// KeepAlive is set explicitly to 0xE5.
            /// </summary>
            Request = 0xE1,
            Reply,
            SendCommand,
            KeepAlive = 0xE5,
            StopPipe = 0xEE
        }

        public enum ConnectionCommand : byte
        {
            UnknownCmd,
            CreateWebsocket
        }

        public const int PipeHeaderLength = 8;

        public const byte PipeHeader = 28;
        public const byte PipeCmdVersion = 1;

        public static Func<NamedPipeServerStream, uint, uint, byte[], CancellationTokenSource, Task<bool>> _replyCommand;
        public static Dictionary<ConnectionCommand, Func<NamedPipeServerStream, int, uint, byte[], CancellationTokenSource, Task<bool>>> _cmdMap;
    }
}
