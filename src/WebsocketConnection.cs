/*
 * Declares a connection role and a byte-backed socket state.
 */
namespace WebsocketConnection
{
    public enum Websocket_Role
    {
        Provider, Client
    }

    public enum Socket_State : byte
    {
        /// <summary>
        /// Zero, so the default state.
        /// </summary>
        None,
        Websocket,
        P2p
    }
}
