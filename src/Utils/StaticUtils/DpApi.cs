// Replaces Windows DPAPI (CryptProtectData/CryptUnprotectData) on this Linux host: the data is encrypted for real
// with AES-256-GCM under a key derived (HKDF-SHA256) from this machine's id (/etc/machine-id, else the machine name)
// and the entropy string. Text encrypted here can be decrypted on this machine only.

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
            System
        }

        private const byte cVersion = 1;
        private const int cNonceSize = 12;
        private const int cTagSize = 16;
        private const string cMachineIdFile = "/etc/machine-id";

        /// <summary>
        /// Encrypts aData together with aDescription; returns base64 of (version, nonce, tag, ciphertext).
        /// </summary>
        public static string Encrypt(KeyType aKeyType, string aData, string aEntropy, string aDescription)
        {
            byte[] lPlain = Encoding.UTF8.GetBytes((aDescription ?? string.Empty).Replace('\0', ' ') + '\0' + aData);
            var lBlob = new byte[1 + cNonceSize + cTagSize + lPlain.Length];
            lBlob[0] = cVersion;
            RandomNumberGenerator.Fill(lBlob.AsSpan(1, cNonceSize));

            using (var lAes = new AesGcm(DeriveKey(aEntropy), cTagSize))
            {
                lAes.Encrypt(lBlob.AsSpan(1, cNonceSize), lPlain, lBlob.AsSpan(1 + cNonceSize + cTagSize), lBlob.AsSpan(1 + cNonceSize, cTagSize));
            }
            return Convert.ToBase64String(lBlob);
        }

        /// <summary>
        /// Decrypts what Encrypt made; throws CryptographicException when the entropy or machine differ
        /// or the text was tampered with.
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
            if (lBlob.Length < 1 + cNonceSize + cTagSize || lBlob[0] != cVersion)
            {
                throw new CryptographicException("The data is not an encrypted DpApi text.");
            }

            var lPlain = new byte[lBlob.Length - 1 - cNonceSize - cTagSize];
            using (var lAes = new AesGcm(DeriveKey(aEntropy), cTagSize))
            {
                lAes.Decrypt(lBlob.AsSpan(1, cNonceSize), lBlob.AsSpan(1 + cNonceSize + cTagSize), lBlob.AsSpan(1 + cNonceSize, cTagSize), lPlain);
            }

            string lText = Encoding.UTF8.GetString(lPlain);
            int lSeparator = lText.IndexOf('\0');
            aDescription = lText.Substring(0, lSeparator);
            return lText.Substring(lSeparator + 1);
        }

        private static byte[] DeriveKey(string aEntropy)
        {
            string lMachineId = File.Exists(cMachineIdFile) ? File.ReadAllText(cMachineIdFile).Trim() : string.Empty;
            byte[] lSecret = Encoding.UTF8.GetBytes("machine:" + (lMachineId.Length > 0 ? lMachineId : Environment.MachineName));
            return HKDF.DeriveKey(HashAlgorithmName.SHA256, lSecret, 32, Encoding.UTF8.GetBytes(aEntropy ?? string.Empty),
                Encoding.UTF8.GetBytes("Elravo.DpApi key v" + cVersion));
        }
    }
}
