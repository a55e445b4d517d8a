namespace WebsocketConnection
{
    /// <summary>
    /// This side's device and task, as the CreateWebsocket command gives them.
    /// </summary>
    public class LocalDeviceInfo
    {
        public ulong requestId;
        public string pairCode;
        public int functionType;
        public bool isSender;
        public string deviceId;
        public string deviceModel;
        public string deviceName;
        public string osVersion;
        public string serviceVersion;
        public string appVersion;
        public ushort tcpPort;
        public ushort wifidirecTcpport;
        public string wifidirecDevicename;
    }

    /// <summary>
    /// The peer's device, as its DeviceAttributes message gives it.
    /// </summary>
    public class TargetDeviceInfo
    {
        public string DeviceName;
        public string DevicePlatform;
        public string DeviceType;
        public string DeviceId;
        public string DeviceModel;
        public string wifidirecDevicename;
        public ushort wifidirecTcpport;
    }

    /// <summary>
    /// The body of an UpdateInfo packet.
    /// </summary>
    public class UpdateTaskInfo
    {
        public ulong RequestId;
        public string PairCode;
        public int FunctionType;
        public bool IsSender;
        public string DeviceName;
        public int TaskState;
        public int TaskSocketType;
        public string PlatformType;
        public string DeviceType;
        public int LocalSocketType;
        public int TargetSocketType;
        public string wifidirecDevicename;
        public ushort wifidirecTcpport;
        public int wifidirectFailReason;
    }
}
