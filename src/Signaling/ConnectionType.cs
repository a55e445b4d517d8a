using System;

namespace WebsocketConnection.Signaling
{
    [Serializable]
    public enum ConnectionType : byte
    {
        /// <summary>
        /// P2P Direct Connect
        /// </summary>
        P2P = 0x00,
        /// <summary>
        /// Relayed through Server
        /// </summary>
        Relay = 0x01,
        /// <summary>
        /// ConnectionType is not set
        /// </summary>
        None = 0xff
    }
}
