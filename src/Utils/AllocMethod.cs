namespace WebsocketConnection.Utils
{
    internal enum AllocMethod
    {
        HGlobal,
        CoTaskMem
    };
}
