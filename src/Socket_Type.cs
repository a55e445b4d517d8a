/*
 * Byte codes for the socket transport in use, where zero means none.
 */
namespace WebsocketConnection
{
    public enum Socket_Type : byte
    {
        None = 0x00,
        WebSocket = 0x01,
        Udt = 0x02,
        WIFIDirect = 0x03,
        Both = 0x04
    }
}
