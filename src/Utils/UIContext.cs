/*
 * Two UI context values, the first being zero, for executing and installing.
 */
namespace WebsocketConnection.Utils
{
    internal enum UIContext
    {
        Execute,
        Install
    };
}
