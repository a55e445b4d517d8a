namespace WebsocketConnection
{
    public enum Socket_Type : byte
    {
        None = 0x00,
        Websocket = 0x01,
        P2p = 0x02,
        WiFiDirect = 0x03
    }
}
