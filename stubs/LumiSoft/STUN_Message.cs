// Stand-in for LumiSoft.Net's STUN message (namespace LumiSoft.Net.STUN.Message), which no
// package registry serves. It encodes and parses RFC 5389 binding requests and responses with
// the MAPPED-ADDRESS and XOR-MAPPED-ADDRESS attributes.
using System;
using System.Net;
using System.Security.Cryptography;

namespace LumiSoft.Net.STUN.Message
{
    public enum STUN_MessageType
    {
        BindingRequest = 0x0001,
        BindingResponse = 0x0101
    }

    public class STUN_Message
    {
        private const uint MagicCookie = 0x2112A442;
        private const int MappedAddressAttribute = 0x0001, XorMappedAddressAttribute = 0x0020;

        public STUN_MessageType Type { get; set; } = STUN_MessageType.BindingRequest;
        public byte[] TransactionID { get; set; } = new byte[12];
        public IPEndPoint MappedAddress { get; set; }

        public STUN_Message()
        {
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(TransactionID);
        }

        public byte[] ToByteData()
        {
            int attributesLength = MappedAddress != null ? 2 * 12 : 0;
            byte[] data = new byte[20 + attributesLength];
            WriteUInt16(data, 0, (int)Type);
            WriteUInt16(data, 2, attributesLength);
            WriteUInt32(data, 4, MagicCookie);
            Buffer.BlockCopy(TransactionID, 0, data, 8, 12);
            if (MappedAddress != null)
            {
                WriteAddress(data, 20, MappedAddressAttribute, MappedAddress, false);
                WriteAddress(data, 32, XorMappedAddressAttribute, MappedAddress, true);
            }
            return data;
        }

        public void Parse(byte[] data)
        {
            if (data.Length < 20 || ReadUInt32(data, 4) != MagicCookie)
                throw new ArgumentException("Not a STUN message.");

            Type = (STUN_MessageType)ReadUInt16(data, 0);
            int end = Math.Min(data.Length, 20 + ReadUInt16(data, 2));
            TransactionID = new byte[12];
            Buffer.BlockCopy(data, 8, TransactionID, 0, 12);

            // This stub reads only IPv4 MAPPED-ADDRESS and XOR-MAPPED-ADDRESS and skips every
            // other attribute, whereas LumiSoft's class also parses others, such as
            // CHANGED-ADDRESS and SOURCE-ADDRESS.
            for (int offset = 20; offset + 4 <= end; )
            {
                int type = ReadUInt16(data, offset);
                int length = ReadUInt16(data, offset + 2);
                // IPv4 addresses only: family 0x01 at value offset 1.
                if ((type == MappedAddressAttribute || type == XorMappedAddressAttribute) && length == 8 && data[offset + 5] == 0x01)
                {
                    bool xor = type == XorMappedAddressAttribute;
                    int port = ReadUInt16(data, offset + 6) ^ (xor ? (int)(MagicCookie >> 16) : 0);
                    uint address = ReadUInt32(data, offset + 8) ^ (xor ? MagicCookie : 0);
                    if (xor || MappedAddress == null)
                        MappedAddress = new IPEndPoint(new IPAddress(new[] { (byte)(address >> 24), (byte)(address >> 16), (byte)(address >> 8), (byte)address }), port);
                }
                offset += 4 + ((length + 3) & ~3);
            }
        }

        private static void WriteAddress(byte[] data, int offset, int type, IPEndPoint endPoint, bool xor)
        {
            byte[] address = endPoint.Address.MapToIPv4().GetAddressBytes();
            uint value = (uint)(address[0] << 24 | address[1] << 16 | address[2] << 8 | address[3]);
            WriteUInt16(data, offset, type);
            WriteUInt16(data, offset + 2, 8);
            data[offset + 4] = 0;
            data[offset + 5] = 0x01;
            WriteUInt16(data, offset + 6, endPoint.Port ^ (xor ? (int)(MagicCookie >> 16) : 0));
            WriteUInt32(data, offset + 8, value ^ (xor ? MagicCookie : 0));
        }

        private static int ReadUInt16(byte[] data, int offset)
        {
            return data[offset] << 8 | data[offset + 1];
        }

        private static uint ReadUInt32(byte[] data, int offset)
        {
            return (uint)(data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3]);
        }

        private static void WriteUInt16(byte[] data, int offset, int value)
        {
            data[offset] = (byte)(value >> 8);
            data[offset + 1] = (byte)value;
        }

        private static void WriteUInt32(byte[] data, int offset, uint value)
        {
            WriteUInt16(data, offset, (int)(value >> 16));
            WriteUInt16(data, offset + 2, (int)(value & 0xFFFF));
        }
    }
}
