// Stand-ins for the maker's certificate crypto library: the certificate password protected with
// ProtectedData, and the mutual-authentication key from the certificateKey setting.
using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;

namespace Calbevex.BELVIZA.Utilities
{
    public static class CertificateCryptoPassword
    {
        public static string Encrypt(string password)
        {
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.LocalMachine));
        }

        public static string Decrypt(string protectedPassword)
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedPassword), null, DataProtectionScope.LocalMachine));
        }
    }

    public static class CertificateCrypto
    {
        public static string getKey()
        {
            return ConfigurationManager.AppSettings["certificateKey"];
        }
    }
}
