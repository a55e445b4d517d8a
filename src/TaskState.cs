namespace WebsocketConnection
{
    /// <summary>
    /// Task states reported to the pipe client beside the Task_State values, in the same number
    /// space.
    /// </summary>
    public enum TaskState : byte
    {
        CHANNEL_CONNECTED = Task_State.ConnectionCheck,
        CLOSED_BY_PEER = 0x19,
        CLOSE_SOCKET_MANUAL = 0x1A
    }
}
