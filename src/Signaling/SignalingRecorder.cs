using System;

namespace WebsocketConnection.Signaling
{
    [Serializable]
    public enum SignalingRecorder : byte
    {
        Sender = 0x01,
        Receiver = 0x02,
        None = 0xff
    }
}
