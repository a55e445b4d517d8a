namespace WebsocketConnection.Utils
{
    internal enum TrustProviderFlags
    {
        UseIE4Trust = 0x00000001, // WINTRUST_NO_IE4_TRUST
        NoIE4Chain = 0x00000002, // WINTRUST_NO_IE4_CHAIN
        NoPolicyUsage = 0x00000004, // WINTRUST_NO_POLICY_USAGE
        RevocationCheckNone = 0x00000010, // WINTRUST_REVOCATION_CHECK_NONE
        RevocationCheckEndCert = 0x00000020, // WINTRUST_REVOCATION_CHECK_END_CERT
        RevocationCheckChain = 0x00000040, // WINTRUST_REVOCATION_CHECK_CHAIN
        RecovationCheckChainExcludeRoot = 0x00000080, // WINTRUST_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
        Safer = 0x00000100,
        HashOnly = 0x00000200,
        UseDefaultOSVerCheck = 0x00000400,
        LifetimeSigning = 0x00000800,
        CacheOnlyUrlRetrieval = 0x00001000,
        DisableMD2_MD4 = 0x00002000,
        MOTW = 0x00004000
    }
}
