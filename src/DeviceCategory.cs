namespace WebsocketConnection
{
    /// <summary>
    /// devicePlatform values a peer announces; 1 to 3 are those of Platform_Type.
    /// </summary>
    public static class DeviceCategory
    {
        public const int Mac = 4;
    }
}
