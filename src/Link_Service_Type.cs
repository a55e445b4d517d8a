/*
 * Byte codes for link service kinds; None uses 0xff, apart from services 0x00 to 0x06.
 */
using System;

namespace WebsocketConnection
{
    [Serializable]
    public enum LINK_SERVICE_TYPE : byte
    {
        FileTransfer = 0x00,
        Mirror = 0x01,
        Extender = 0x02,
        TextSharing = 0x03,
        SharedCam = 0x04,
        FileTransfer_Remote = 0x05,
        TextSharing_Remote = 0x06,
        None = 0xff
    }
}
