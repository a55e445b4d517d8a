namespace WebsocketConnection.Signaling.DataCollection
{
    class ReasonCollection
    {
        public ReasonCollection()
        {
            Success = 0;
            Fail = 0;
            Exception = string.Empty;
        }

        public byte Success { get; set; }
        public byte Fail { get; set; }
        public string Exception { get; set; }
    }

    /// <summary>
    /// P2P receiver events when P2P connection bulid failed
    /// </summary>
    public class ReceiverEnum
    {
        public ReceiverEnum() { }

        public enum Fail : byte
        {
            GetLocalIP = 0x01,
            GetStun = 0x02,
            Start = 0x04,
            ReachMaximum = 0x08,

            Exception = 0x80
        }
    }

    /// <summary>
    /// P2P sender events when P2P connection build succeeded or failed
    /// </summary>
    public class SenderEnum
    {
        public SenderEnum() { }

        public enum Fail : byte
        {
            GetLocalIP = 0x01,
            GetStun = 0x02,
            SendZACMD = 0x04,
            GetResponse = 0x08,
            UDP = 0x10,
            UDT = 0x20,

            Exception = 0x80
        }

        public enum Hairpin : byte
        {
            UDP = 0x01,
            UDT = 0x02
        }

        public enum Success : byte
        {
            Local = 0x01,
            PunchAndConnect = 0x02,
            PunchAndAccept = 0x04,
            Connect = 0x08,
            Accept = 0x10
        }
    }
}
