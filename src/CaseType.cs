namespace WebsocketConnection
{
    /// <summary>
    /// Close states that ActiveClose publishes as the task's last state.
    /// </summary>
    public enum CaseType : byte
    {
        PairCodeNotMatchCase = 0x1B,
        CleanTask = 0x1C,
        CheckConnectionTimeout = 0x1D
    }
}
