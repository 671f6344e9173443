/*
 * Encrypts and decrypts text under a passphrase. Encrypt draws a 16-byte random salt and derives
 * 80 bytes from passphrase and salt with fnDeriveKeys. It encrypts the UTF-8 text with fnTransform
 * and appends an HMAC from fnGetMac. Decrypt reads the salt back from the text, derives the same
 * 80 bytes, checks the HMAC and only then decrypts. Neither method throws: failure gives an empty
 * string, or false.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace KSecure
{
    /// <summary>
    /// Passphrase encryption: AES-256-CBC with a key, IV and HMAC-SHA256 key drawn from the passphrase by PBKDF2
    /// with a fresh salt. Text: base64(salt[16] | cipher | hmac[32]).
    /// </summary>
    public class SymmIOS
    {
        private const int SALT_SIZE = 16;
        private const int MAC_SIZE = 32;
        /// <summary>
        /// PBKDF2 rounds per derivation. The salt travels in the text but this count does not, so
        /// both sides must use the same value.
        /// </summary>
        private const int ITERATIONS = 10000;

        public static string Encrypt(string strText, string strPass)
        {
            string strRetVal = "";
            try
            {
                // Null text or an empty passphrase gives an empty string. Empty text is accepted:
                // with the PKCS7 padding Aes uses by default it becomes one full 16-byte block, so
                // the output is 16+16+32 = 64 bytes, 88 base64 characters.
                if (strText != null && !string.IsNullOrEmpty(strPass))
                {
                    byte[] arrSalt = new byte[SALT_SIZE];
                    using (RandomNumberGenerator objRandom = RandomNumberGenerator.Create())
                    {
                        objRandom.GetBytes(arrSalt);
                    }
                    // The IV comes from the same derivation as the keys, so a fresh salt per call
                    // also gives a fresh IV and the same text encrypts differently each time.
                    byte[] arrKeys = fnDeriveKeys(strPass, arrSalt);
                    byte[] arrPlain = Encoding.UTF8.GetBytes(strText);
                    byte[] arrCipher = fnTransform(arrKeys, arrPlain, 0, arrPlain.Length, true);
                    byte[] arrOut = new byte[SALT_SIZE + arrCipher.Length + MAC_SIZE];
                    Buffer.BlockCopy(arrSalt, 0, arrOut, 0, SALT_SIZE);
                    Buffer.BlockCopy(arrCipher, 0, arrOut, SALT_SIZE, arrCipher.Length);
                    // The MAC covers salt and cipher together, everything written so far, so a
                    // changed salt is caught as well as a changed cipher.
                    Buffer.BlockCopy(fnGetMac(arrKeys, arrOut, SALT_SIZE + arrCipher.Length), 0, arrOut, SALT_SIZE + arrCipher.Length, MAC_SIZE);
                    strRetVal = Convert.ToBase64String(arrOut);
                }
            }
            catch (Exception Ex)
            {
                strRetVal = "";
            }
            return strRetVal;
        }

        public static bool Decrypt(string strEnc, string strPass, ref string strText)
        {
            bool bRetVal = false;
            string strResult = "";
            try
            {
                if (!string.IsNullOrEmpty(strEnc) && !string.IsNullOrEmpty(strPass))
                {
                    byte[] arrIn = Convert.FromBase64String(strEnc);
                    // Example: "abc" encrypts to 16 cipher bytes, so arrIn is 64 bytes and
                    // nCipherLength is 64-16-32 = 16. Any input of 48 bytes or fewer is rejected
                    // here and returns false.
                    int nCipherLength = arrIn.Length - SALT_SIZE - MAC_SIZE;
                    if (nCipherLength > 0)
                    {
                        byte[] arrSalt = new byte[SALT_SIZE];
                        Buffer.BlockCopy(arrIn, 0, arrSalt, 0, SALT_SIZE);
                        byte[] arrKeys = fnDeriveKeys(strPass, arrSalt);
                        byte[] arrMac = fnGetMac(arrKeys, arrIn, SALT_SIZE + nCipherLength);
                        int nDiff = 0;
                        // OR-ing the XOR of every byte pair examines all 32 bytes instead of
                        // stopping at the first mismatch. A wrong passphrase or altered text
                        // leaves nDiff non-zero, so the result is false and nothing is decrypted.
                        for (int i = 0; i < MAC_SIZE; i++)
                        {
                            nDiff |= arrMac[i] ^ arrIn[SALT_SIZE + nCipherLength + i];
                        }
                        if (nDiff == 0)
                        {
                            strResult = Encoding.UTF8.GetString(fnTransform(arrKeys, arrIn, SALT_SIZE, nCipherLength, false));
                            bRetVal = true;
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                // Invalid base64, or any failure in derivation or decryption, ends here. strText
                // is still assigned on every path, an empty string on failure.
                bRetVal = false;
                strResult = "";
            }
            strText = strResult;
            return bRetVal;
        }

        // 80 bytes from the passphrase: AES key [0..32), IV [32..48), HMAC key [48..80)
        private static byte[] fnDeriveKeys(string strPass, byte[] arrSalt)
        {
            using (Rfc2898DeriveBytes objDerive = new Rfc2898DeriveBytes(strPass, arrSalt, ITERATIONS))
            {
                // This Rfc2898DeriveBytes constructor uses HMAC-SHA1. A single 80-byte GetBytes
                // call yields the AES key, IV and HMAC key from one derivation.
                return objDerive.GetBytes(80);
            }
        }

        /// <summary>
        /// Uses the Aes defaults, CBC with PKCS7 padding. Encrypted output is the input length
        /// rounded up to the next multiple of 16, with at least one padding byte.
        /// </summary>
        private static byte[] fnTransform(byte[] arrKeys, byte[] arrData, int nOffset, int nLength, bool bEncrypt)
        {
            byte[] arrKey = new byte[32];
            byte[] arrIV = new byte[16];
            Buffer.BlockCopy(arrKeys, 0, arrKey, 0, 32);
            Buffer.BlockCopy(arrKeys, 32, arrIV, 0, 16);
            using (Aes objAes = Aes.Create())
            {
                using (ICryptoTransform objTransform = bEncrypt ? objAes.CreateEncryptor(arrKey, arrIV) : objAes.CreateDecryptor(arrKey, arrIV))
                {
                    return objTransform.TransformFinalBlock(arrData, nOffset, nLength);
                }
            }
        }

        private static byte[] fnGetMac(byte[] arrKeys, byte[] arrData, int nLength)
        {
            byte[] arrMacKey = new byte[32];
            Buffer.BlockCopy(arrKeys, 48, arrMacKey, 0, 32);
            using (HMACSHA256 objHmac = new HMACSHA256(arrMacKey))
            {
                return objHmac.ComputeHash(arrData, 0, nLength);
            }
        }
    }
}
