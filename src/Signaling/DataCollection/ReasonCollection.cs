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

    /// <summary>
    /// The sender's failure bits under the names SignalingSender sets them by.
    /// </summary>
    static class ReasonFail
    {
        public const byte NotLocalIp = (byte)SenderEnum.Fail.GetLocalIP;
        public const byte NotPublicIp = (byte)SenderEnum.Fail.GetStun;
        public const byte PunchFail = (byte)SenderEnum.Fail.UDP;
        public const byte LocalIpFail = (byte)SenderEnum.Fail.UDT;
        public const byte ExceptionBit = (byte)SenderEnum.Fail.Exception;
    }

    /// <summary>
    /// The sender's success bits under the names SignalingSender sets them by.
    /// </summary>
    static class ReasonSuccess
    {
        public const byte LocalIp = (byte)SenderEnum.Success.Local;
        public const byte ConnectPunch = (byte)SenderEnum.Success.PunchAndConnect;
        public const byte AcceptPunch = (byte)SenderEnum.Success.PunchAndAccept;
        public const byte ConnectNotPunch = (byte)SenderEnum.Success.Connect;
        public const byte AcceptNotPunch = (byte)SenderEnum.Success.Accept;
    }
}
