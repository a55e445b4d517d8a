namespace WebsocketConnection.Utils
{
    internal enum UnionChoice
    {
        File = 1,
        Catalog,
        Blob,
        Signer,
        Cert
    };
}
