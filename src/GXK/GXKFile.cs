/*
 * Opens a key container in two steps. fnLoadGXKFromBuffer parses InputData as UTF-8 XML and checks
 * its structure. fnRestoreFromBuffer then unwraps the passphrase with an RSA private key and
 * decrypts the payload into OutputData. The second call depends on the document kept by the first.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace GXK
{
    /// <summary>
    /// A key container: UTF-8 "<gxk><key>base64 RSA-OAEP(passphrase)</key><data>SymmIOS(payload, passphrase)</data></gxk>",
    /// opened with the private key of the identity it was made for.
    /// </summary>
    public class GXKFile
    {
        public byte[] InputData;
        public byte[] OutputData;
        private XmlDocument m_objGXK;

        public int fnLoadGXKFromBuffer()
        {
            int nRetVal = 0;
            try
            {
                m_objGXK = new XmlDocument();
                m_objGXK.XmlResolver = null;
                m_objGXK.LoadXml(Encoding.UTF8.GetString(InputData));
                // Both nodes are required; a document missing either gives -1 even though it
                // parsed.
                if (m_objGXK.SelectSingleNode("/gxk/key") == null || m_objGXK.SelectSingleNode("/gxk/data") == null)
                {
                    nRetVal = -1;
                }
            }
            catch (Exception Ex)
            {
                nRetVal = -1;
            }
            return nRetVal;
        }

        public int fnRestoreFromBuffer(string strLoginId, string strKeys)
        {
            int nRetVal = -1;
            try
            {
                using (RSACryptoServiceProvider objRsa = new RSACryptoServiceProvider())
                {
                    objRsa.FromXmlString(strKeys);
                    // true selects OAEP padding. strKeys must carry the private key; a key that
                    // does not match, or text that is not base64, throws and ends in -1.
                    string strPass = Encoding.UTF8.GetString(objRsa.Decrypt(Convert.FromBase64String(m_objGXK.SelectSingleNode("/gxk/key").InnerText), true));
                    string strPayload = "";
                    if (KSecure.SymmIOS.Decrypt(m_objGXK.SelectSingleNode("/gxk/data").InnerText, strPass, ref strPayload))
                    {
                        // When SymmIOS reports failure, OutputData is left as it was and -1 is
                        // returned.
                        OutputData = Encoding.UTF8.GetBytes(strPayload);
                        nRetVal = 0;
                    }
                }
            }
            catch (Exception Ex)
            {
                nRetVal = -1;
            }
            return nRetVal;
        }
    }
}
