/*
 * Byte operating system codes: Windows, Android, iOS, and None as 0xff.
 */
using System;


namespace WebsocketConnection.Signaling
{
    [Serializable]
    public enum Signal_OS : byte
    {
        Windows = 0x00,
        Android = 0x01,
        IOS = 0x02,
        None = 0xff
    }
}
