using System;
using System.Security.Cryptography;
using System.Text;

namespace LorleNia
{
    /// <summary>
    /// keeps a text protected by the machine's data protection key, as Base64
    /// </summary>
    static class Encryption
    {
        public enum KeyType
        {
            MachineKey
        }

        /// <param name="description">a label for the text; this store does not keep it</param>
        public static string Encrypt(KeyType keyType, string plainText, string entropy, string description)
        {
            byte[] cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), GetEntropy(entropy), DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(cipher);
        }

        /// <returns>the plain text, or "" when it cannot be unprotected; description then says why</returns>
        public static string Decrypt(string cipherText, string entropy, out string description)
        {
            description = "";
            try
            {
                byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(cipherText), GetEntropy(entropy), DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(plain);
            }
            catch (System.Exception ex)
            {
                description = ex.Message;
                LogHelper.WriteLog("Decrypt exception:" + ex.Message);
                return "";
            }
        }

        private static byte[] GetEntropy(string entropy)
        {
            return (null == entropy) ? null : Encoding.UTF8.GetBytes(entropy);
        }
    }
}
