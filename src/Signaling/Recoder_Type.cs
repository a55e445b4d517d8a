/*
 * Byte role codes Sender, Receiver and FileTransferTask, with None as 0xff.
 */
using System;

namespace WebsocketConnection.Signaling
{
    [Serializable]
    public enum Recoder_Type : byte
    {
        Sender = 0x01,
        Receiver = 0x02,
        FileTransferTask = 0x03,
        None = 0xff
    }
}
