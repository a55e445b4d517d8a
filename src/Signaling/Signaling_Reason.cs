/*
 * One-value byte enum whose only member, FatalException, is 0x08.
 */
namespace WebsocketConnection.Signaling
{
    public enum Signaling_Reason : byte
    {
        FatalException = 0x08
    }
}
