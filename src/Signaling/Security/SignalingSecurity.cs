/*
 * Static helpers for the signaling layer: random strings drawn from a cryptographic random
 * generator, conversion between SecureString and plain strings, and AES encryption keyed by a
 * shared string. AESEncrypt and AESDecrypt derive key and IV the same way, so one reverses the
 * other only when both get the same key string. SignalingPunchData is a protobuf contract with
 * four string fields.
 */
using ProtoBuf;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;


namespace WebsocketConnection.Signaling.Security
{
    /// <summary>
    /// Field numbers 1 to 4 define the protobuf wire format; renumbering them makes previously
    /// serialized data read into the wrong properties.
    /// </summary>
    [ProtoContract]
    public class SignalingPunchData
    {
        [ProtoMember(1)]
        public string PublicIP { get; set; }
        [ProtoMember(2)]
        public string PublicPort { get; set; }
        [ProtoMember(3)]
        public string LinkName { get; set; }
        [ProtoMember(4)]
        public string Token { get; set; }
    }

    static class SignalingSecurity
    {
        private static readonly string classname = "SignalingSecurity";

        public static string RandomString(int size)
        {
            StringBuilder builder = new StringBuilder();
            using (var crypto = new RNGCryptoServiceProvider())
            {
                byte[] data = new byte[4];

                for (int i = 0; i < size; i++)
                {
                    crypto.GetBytes(data);
                    // Each character comes from four random bytes read as an int. The remainder by
                    // 75 lies in -74..74, Math.Abs folds it to 0..74, and adding 48 gives codes 48
                    // ('0') to 122 ('z'), which include punctuation such as ':' and '@'. For
                    // example 100 gives 25, then 73, 'I'; -80 gives -5, then 5, then 53, '5'. A
                    // size of zero returns an empty string.
                    char ch = Convert.ToChar((Math.Abs(BitConverter.ToInt32(data, 0) % 75)) + 48);

                    builder.Append(ch);
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Uses the same character rule as RandomString, but appends each character straight into a
        /// SecureString, so this method never builds a managed string of the value.
        /// </summary>
        public static SecureString RandomSecureString(int size)
        {
            SecureString sstr = new SecureString();
            using (var crypto = new RNGCryptoServiceProvider())
            {
                byte[] data = new byte[4];

                for (int i = 0; i < size; i++)
                {
                    crypto.GetBytes(data);
                    char ch = Convert.ToChar((Math.Abs(BitConverter.ToInt32(data, 0) % 75)) + 48);

                    sstr.AppendChar(ch);
                }
            }
            return sstr;
        }

        /// <summary>
        /// Copies the SecureString into unmanaged Unicode memory and builds a managed string from
        /// it; any failure, such as a null argument, is logged and returns an empty string.
        /// </summary>
        public static string ConvertToUNSecureString(SecureString secureStr)
        {
            IntPtr result = IntPtr.Zero;
            try
            {
                result = Marshal.SecureStringToGlobalAllocUnicode(secureStr);
                return Marshal.PtrToStringUni(result);
            }
            catch (Exception ex)
            {
                LogManager.Log("[ConvertToUNSecureString] Exception: " + ex.Message, LogManager.LogLevel.Exception);
                return string.Empty;
            }
            finally
            {
                // Runs on success and failure alike and zeroes the unmanaged copy before freeing
                // it, so the plain text does not remain in that memory.
                Marshal.ZeroFreeGlobalAllocUnicode(result);
            }
        }

        public static SecureString ConvertToSecureString(string str)
        {
            SecureString result = new SecureString();
            // A null string throws here and is not caught; an empty string returns an empty
            // SecureString.
            if (str.Length > 0)
            {
                foreach (char c in str.ToCharArray())
                    result.AppendChar(c);
            }

            return result;
        } 

        public static byte[] AESEncrypt(byte[] source, string cryptoKey)
        {
            byte[] encrypted = new byte[0];
            try
            {
                using AesCryptoServiceProvider aes = new AesCryptoServiceProvider();
                using MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
                using SHA256CryptoServiceProvider sha256 = new SHA256CryptoServiceProvider();
                // SHA-256 of the UTF-8 key string gives 32 bytes, so AES runs with a 256-bit key.
                var key = sha256.ComputeHash(Encoding.UTF8.GetBytes(cryptoKey));
                // MD5 of the same string gives 16 bytes, the AES block size an IV needs; both
                // values come from the key string alone, so equal key and input always produce
                // equal output.
                var iv = md5.ComputeHash(Encoding.UTF8.GetBytes(cryptoKey));
                aes.Key = key;
                aes.IV = iv;

                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(source, 0, source.Length);
                        // Writes the padded final block; with the default PKCS7 padding a 20-byte
                        // input becomes 32 bytes and a 16-byte input also becomes 32, so even
                        // empty input gives 16 bytes and an empty result means failure.
                        cs.FlushFinalBlock();
                        // The buffer is read before the CryptoStream is disposed, which is why
                        // FlushFinalBlock has to run first.
                        encrypted = ms.ToArray();
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.Log("[AESEncrypt] Exception: " + e.Message, LogManager.LogLevel.Exception);
            }

            return encrypted;
        }

        /// <summary>
        /// Mirrors AESEncrypt with the same key and IV derivation; input whose length is not a
        /// multiple of 16, or whose padding fails the check, throws in FlushFinalBlock, which is
        /// logged and returns an empty array.
        /// </summary>
        public static byte[] AESDecrypt(byte[] source, string cryptoKey)
        {
            byte[] decrypted = new byte[0];
            try
            {
                using AesCryptoServiceProvider aes = new AesCryptoServiceProvider();
                using MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
                using SHA256CryptoServiceProvider sha256 = new SHA256CryptoServiceProvider();
                var key = sha256.ComputeHash(Encoding.UTF8.GetBytes(cryptoKey));
                var iv = md5.ComputeHash(Encoding.UTF8.GetBytes(cryptoKey));
                aes.Key = key;
                aes.IV = iv;

                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(source, 0, source.Length);
                        cs.FlushFinalBlock();
                        decrypted = ms.ToArray();
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.Log("[AESDecrypt] Exception: " + e.Message, LogManager.LogLevel.Exception);
            }

            return decrypted;
        }
    }
}
