/*
 * Enumerations whose values are copied into WINTRUST_DATA fields for WinVerifyTrust. They are
 * marshalled as plain uint values, so each number must match what the native API expects.
 */
using System;

namespace WebsocketConnection.Utils
{
    public enum UiChoice : uint
    {
        All = 1,
        NoUI = 2,
        NoBad = 3,
        NoGood = 4
    }
    
    public enum UnionChoice : uint
    {
        File = 1,
        Catalog = 2,
        Blob = 3,
        Signer = 4,
        Cert = 5
    }
    
    public enum RevocationCheckFlags : uint
    {
        None = 0x00000000,
        WholeChain = 0x00000001
    }

    /// <summary>
    /// Values are single bits that can be combined with bitwise OR, as WINTRUST_DATA does when it
    /// sets dwProvFlags from two of them.
    /// </summary>
    [Flags()]
    public enum TrustProviderFlags : uint
    {
        UseIE4Trust = 0x00000001,
        NoIE4Chain = 0x00000002,
        NoPolicyUsage = 0x00000004,
        RevocationCheckNone = 0x00000010,
        RevocationCheckEndCert = 0x00000020,
        RevocationCheckChain = 0x00000040,
        RecovationCheckChainExcludeRoot = 0x00000080,
        Safer = 0x00000100,
        HashOnly = 0x00000200,
        UseDefaultOSVerCheck = 0x00000400,
        LifetimeSigning = 0x00000800,
        CacheOnlyUrlRetrieval = 0x00001000,
        DisableCertChecks = 0x00002000,
        RevocationCheckCacheOnly = 0x00004000,
        ReturnLowerQualityContext = 0x00008000
    }
}
