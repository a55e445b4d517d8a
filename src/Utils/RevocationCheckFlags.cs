namespace WebsocketConnection.Utils
{
    internal enum RevocationCheckFlags
    {
        None = 0x00000000, // Check only the end certificate (end entity) when doing revocation check.
        WholeChain = 0x00000001
    };
}
