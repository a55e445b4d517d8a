namespace WebsocketConnection.Utils
{
    internal enum UiChoice
    {
        All = 1,
        NoUI,
        NoBad,
        NoGood
    };
}
