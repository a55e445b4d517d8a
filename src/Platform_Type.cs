/*
 * Byte codes for the operating system platform, where zero means none.
 */
using System;


namespace WebsocketConnection
{
    [Serializable]
    public enum Platform_Type : byte
    {
        PlatformTypeNone = 0x00,
        PlatformTypeWindows = 0x01,
        PlatformTypeAndroid = 0x02,
        PlatformTypeiOS = 0x03
    }
}
