/*
 * Byte-sized codes for the kind of device, where zero means none.
 */
using System;

namespace WebsocketConnection
{
    [Serializable]
    public enum Device_Type : byte
    {
        DeviceTypeNone = 0x00,
        DeviceTypeMobile = 0x01,
        DeviceTypePad = 0x02,
        DeviceTypeLaptop = 0x03
    }
}
