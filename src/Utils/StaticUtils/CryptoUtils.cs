using System;
using System.Security.Cryptography;
using System.Text;

namespace Elravo.Utils.StaticUtils
{
    public static class CryptoUtils
    {
        private const string cCryptoChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        /// <summary>
        /// Returns the hash of the data as lower-case hex (Default and SHA1: SHA-1).
        /// </summary>
        public static string GetHashAsString(HashType aType, byte[] aData)
        {
            var lData = aData ?? new byte[0];
            byte[] lHash;
            switch (aType)
            {
                case HashType.MD5:
                    lHash = MD5.HashData(lData);
                    break;
                case HashType.Sha256:
                    lHash = SHA256.HashData(lData);
                    break;
                default:
                    lHash = SHA1.HashData(lData);
                    break;
            }

            return Convert.ToHexString(lHash).ToLowerInvariant();
        }

        /// <summary>
        /// Returns the hash of the UTF-8 bytes of the text as lower-case hex.
        /// </summary>
        public static string GetHashAsString(HashType aType, string aText)
        {
            return GetHashAsString(aType, Encoding.UTF8.GetBytes(aText ?? string.Empty));
        }

        public static RSAParameters GetPublicKeyParams(RSACryptoServiceProvider aKeySet)
        {
            return aKeySet.ExportParameters(false);
        }

        public static RSAParameters GetPrivateKeyParams(RSACryptoServiceProvider aKeySet)
        {
            return aKeySet.ExportParameters(true);
        }

        /// <summary>
        /// Creates a new 2048-bit RSA key set and checks it with an encrypt/decrypt round trip.
        /// </summary>
        public static RSACryptoServiceProvider CreateVerifiedKeySet()
        {
            Exception lLastError = null;
            for (int lTry = 0; lTry < 3; lTry++)
            {
                var lKeySet = new RSACryptoServiceProvider(2048);
                try
                {
                    var lProbe = RandomNumberGenerator.GetBytes(32);
                    var lEncrypted = lKeySet.Encrypt(lProbe, RSAEncryptionPadding.OaepSHA1);
                    var lDecrypted = RsaDecrypt(lEncrypted, lKeySet.ExportParameters(true));
                    if (CryptographicOperations.FixedTimeEquals(lProbe, lDecrypted))
                    {
                        return lKeySet;
                    }
                }
                catch (CryptographicException e)
                {
                    lLastError = e;
                }

                lKeySet.Dispose();
            }

            throw new CryptographicException("Failed to create a verified RSA key set.", lLastError);
        }

        /// <summary>
        /// Returns the public key as DER SubjectPublicKeyInfo.
        /// </summary>
        public static byte[] GetRawPublicKey(RSACryptoServiceProvider aKeySet)
        {
            return aKeySet.ExportSubjectPublicKeyInfo();
        }

        /// <summary>
        /// Decrypts RSA OAEP-SHA1 data with the private key.
        /// </summary>
        public static byte[] RsaDecrypt(byte[] aData, RSAParameters aPrivateKey)
        {
            using (var lRsa = RSA.Create())
            {
                lRsa.ImportParameters(aPrivateKey);
                return lRsa.Decrypt(aData, RSAEncryptionPadding.OaepSHA1);
            }
        }

        /// <summary>
        /// Returns a random alphanumeric string of the given length.
        /// </summary>
        public static string CreateCryptoString(int aLength)
        {
            if (aLength <= 0)
            {
                return string.Empty;
            }

            return RandomNumberGenerator.GetString(cCryptoChars, aLength);
        }
    }
}
