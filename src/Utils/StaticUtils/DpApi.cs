// Replaces Windows DPAPI (CryptProtectData/CryptUnprotectData) on this Linux host: the data is encrypted for real
// with AES-256-GCM under a key derived (HKDF-SHA256) from this machine's id (/etc/machine-id, else the machine name),
// the entropy string and, for KeyType.User, the user name. Text encrypted here can be decrypted on this machine only.

using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Elravo.Utils.StaticUtils
{
    public static class DpApi
    {
        public enum KeyType
        {
            System,
            User
        }

        // first byte of the blob: the format version, which also tells the key type
        private const byte cVersionSystemKey = 1;
        private const byte cVersionUserKey = 2;

        private const int cNonceSize = 12;
        private const int cTagSize = 16;
        private const int cKeySize = 32;
        private const string cMachineIdFile = "/etc/machine-id";

        /// <summary>
        /// Encrypts aData together with aDescription; returns base64 of (version, nonce, tag, ciphertext).
        /// </summary>
        public static string Encrypt(KeyType aKeyType, string aData, string aEntropy, string aDescription)
        {
            if (aData == null)
            {
                throw new ArgumentNullException(nameof(aData));
            }

            byte lVersion = aKeyType == KeyType.User ? cVersionUserKey : cVersionSystemKey;
            byte[] lPlain = Encoding.UTF8.GetBytes((aDescription ?? string.Empty).Replace('\0', ' ') + '\0' + aData);
            byte[] lNonce = RandomNumberGenerator.GetBytes(cNonceSize);
            byte[] lTag = new byte[cTagSize];
            byte[] lCipher = new byte[lPlain.Length];

            using (var lAes = new AesGcm(DeriveKey(lVersion, aEntropy), cTagSize))
            {
                lAes.Encrypt(lNonce, lPlain, lCipher, lTag, new[] { lVersion });
            }

            var lBlob = new byte[1 + cNonceSize + cTagSize + lCipher.Length];
            lBlob[0] = lVersion;
            lNonce.CopyTo(lBlob, 1);
            lTag.CopyTo(lBlob, 1 + cNonceSize);
            lCipher.CopyTo(lBlob, 1 + cNonceSize + cTagSize);
            return Convert.ToBase64String(lBlob);
        }

        /// <summary>
        /// Decrypts what Encrypt made; throws CryptographicException when the entropy, machine or user
        /// differ or the text was tampered with.
        /// </summary>
        public static string Decrypt(string aData, string aEntropy, out string aDescription)
        {
            byte[] lBlob;
            try
            {
                lBlob = Convert.FromBase64String(aData ?? string.Empty);
            }
            catch (FormatException ex)
            {
                throw new CryptographicException("The data is not an encrypted DpApi text.", ex);
            }

            if (lBlob.Length < 1 + cNonceSize + cTagSize || (lBlob[0] != cVersionSystemKey && lBlob[0] != cVersionUserKey))
            {
                throw new CryptographicException("The data is not an encrypted DpApi text.");
            }

            byte lVersion = lBlob[0];
            byte[] lNonce = lBlob.AsSpan(1, cNonceSize).ToArray();
            byte[] lTag = lBlob.AsSpan(1 + cNonceSize, cTagSize).ToArray();
            byte[] lCipher = lBlob.AsSpan(1 + cNonceSize + cTagSize).ToArray();
            byte[] lPlain = new byte[lCipher.Length];

            using (var lAes = new AesGcm(DeriveKey(lVersion, aEntropy), cTagSize))
            {
                // throws AuthenticationTagMismatchException (a CryptographicException) on a wrong key or changed data
                lAes.Decrypt(lNonce, lCipher, lTag, lPlain, new[] { lVersion });
            }

            string lText = Encoding.UTF8.GetString(lPlain);
            int lSeparator = lText.IndexOf('\0');
            if (lSeparator < 0)
            {
                throw new CryptographicException("The data is not an encrypted DpApi text.");
            }
            aDescription = lText.Substring(0, lSeparator);
            return lText.Substring(lSeparator + 1);
        }

        private static byte[] DeriveKey(byte aVersion, string aEntropy)
        {
            string lSecret = "machine:" + GetMachineId();
            if (aVersion == cVersionUserKey)
            {
                lSecret += "\0user:" + Environment.UserName;
            }

            byte[] lSalt = Encoding.UTF8.GetBytes(aEntropy ?? string.Empty);
            byte[] lInfo = Encoding.UTF8.GetBytes("Elravo.DpApi key v" + aVersion);
            return HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(lSecret), cKeySize, lSalt, lInfo);
        }

        private static string GetMachineId()
        {
            try
            {
                if (File.Exists(cMachineIdFile))
                {
                    string lId = File.ReadAllText(cMachineIdFile).Trim();
                    if (lId.Length > 0)
                    {
                        return lId;
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            return Environment.MachineName;
        }
    }
}
