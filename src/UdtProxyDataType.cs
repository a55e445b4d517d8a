/*
 * Byte tag that marks proxied data as binary or as a message.
 */
namespace WebsocketConnection
{
    internal enum UdtProxyDataType : byte
    {
        Binary = 0,
        Message = 1
    }
}
