/*
 * Holds encrypted punch data as a byte array; constructors and update methods take the token and
 * secret key as SecureString, and the finalizer calls Clear at collection.
 */
using System.Security;


namespace WebsocketConnection.Signaling.Security
{
    class SignalingSecureData
    {
        public byte[] EncryptPunchData { get; set; }

        public SignalingSecureData()
        {
        }

        public SignalingSecureData(SecureString token, SecureString secretKey)
        {
        }

        public void UpdateToken(SecureString token)
        {
        }

        public void UpdateSecretKey(SecureString secretKey)
        {
        }

        public void Clear()
        {
        }

        ~SignalingSecureData()
        {
            Clear();
        }
    }
}
