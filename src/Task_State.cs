/*
 * Byte codes for task lifecycle states, grouped by value: setup through 0x03, request and start
 * 0x04 to 0x07, socket types, signaling through stop at 0x11, then end and error states.
 */
using System;

namespace WebsocketConnection
{
    [Serializable]
    public enum Task_State : byte
    {
        None = 0x00,
        WaitBindCode = 0x01,
        GetTicket = 0x02,
        Inited = 0x03,

        Connecting = 0x04,
        SendRequest = 0x05,
        ReceivedRequest = 0x06,
        Started = 0x07,

        LocalSocketType = 0x08,
        TargetSocketType = 0x09,

        Signaling = 0x0A,
        BindSuccess = 0x0B,
        FunctionWaitingTransfering = 0x0C,
        ConnectToDevice = 0x0D,
        ConnectionCheck = 0x0E,
        ConnectionConfirm = 0x0F,
        Transfering = 0x10,
        TaskStop = 0x11,

        /// <summary>
        /// Values 0x12 and 0x13 are not assigned.
        /// </summary>
        Closed = 0x14,
        Error = 0x15,
        StopRefresh = 0x16,
        SocketTimeout = 0x17,
        BindCodeError = 0x18,
    }
}
