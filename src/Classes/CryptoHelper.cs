using System;
using System.Security.Cryptography;
using System.Text;

namespace ZenlaNor.Classes
{
    public static class CryptoHelper
    {
        /// <summary>
        /// A password setting holds the Base64 of the UTF-8 password protected with DPAPI for the
        /// local machine. An empty or missing setting gives "".
        /// </summary>
        public static string GetDecrypted(string setting)
        {
            if (string.IsNullOrEmpty(setting))
            {
                return "";
            }
            byte[] password = ProtectedData.Unprotect(Convert.FromBase64String(setting), null, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(password);
        }
    }
}
