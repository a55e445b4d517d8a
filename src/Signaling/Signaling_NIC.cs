/*
 * One-value byte enum whose only member is Unknown, 0x00.
 */
namespace WebsocketConnection.Signaling
{
    public enum Signaling_NIC : byte
    {
        Unknown = 0x00
    }
}
