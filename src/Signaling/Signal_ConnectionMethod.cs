using System;

namespace WebsocketConnection.Signaling
{
    [Serializable]
    public enum Signal_ConnectionMethod : byte
    {
        /// <summary>
        /// P2P Direct Connect
        /// </summary>
        P2P = 0x00,
        /// <summary>
        /// Relayed through Server
        /// </summary>
        WebSocket = 0x01,
        /// <summary>
        /// ConnectionType is not set
        /// </summary>
        None = 0xff
    }
}
