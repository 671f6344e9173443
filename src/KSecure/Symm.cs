using System;
using System.Security.Cryptography;

namespace KSecure
{
    /// <summary>
    /// Encryption of data kept by this program (identities cache, keys and passwords held in memory): the SymmIOS format.
    /// </summary>
    public class Symm
    {
        private static readonly string m_strDynamicPassword = fnCreateDynamicPassword();

        public static string Encrypt(string strText, string strPass)
        {
            return SymmIOS.Encrypt(strText, strPass);
        }

        public static bool Decrypt(string strEnc, string strPass, ref string strText)
        {
            return SymmIOS.Decrypt(strEnc, strPass, ref strText);
        }

        /// <summary>
        /// A password made afresh for each run of the process, for secrets that are only held in memory.
        /// </summary>
        public static string fnGetDynamicPassword()
        {
            return m_strDynamicPassword;
        }

        private static string fnCreateDynamicPassword()
        {
            string strRetVal = "";
            try
            {
                byte[] arrRandom = new byte[32];
                using (RandomNumberGenerator objRandom = RandomNumberGenerator.Create())
                {
                    objRandom.GetBytes(arrRandom);
                }
                strRetVal = Convert.ToBase64String(arrRandom);
            }
            catch (Exception Ex)
            {
                strRetVal = "";
            }
            return strRetVal;
        }
    }
}
