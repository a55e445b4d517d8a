/*
 * Function type values; only WiFiDirectOnly, value 1, is defined.
 */
namespace WebsocketConnection
{
    public enum FunctionalityType
    {
        WiFiDirectOnly = 1
    }
}
