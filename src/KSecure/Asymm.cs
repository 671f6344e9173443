/*
 * Saves, looks up and deletes other parties' public RSA keys, one XML file per address or domain
 * under PublicKeys in the given base path. fnUpdateContactKey wraps the key XML with its metadata
 * and stores it under each listed name. fnGetPublicKey reads it back, falling back from the full
 * address to its domain, and fnGetPublicIdentity turns a successful lookup into a PublicIdentity.
 * All file names come from fnGetKeyFile, so saving, lookup and deletion agree on the same
 * normalized name.
 */
using System;
using System.IO;
using System.Security;
using System.Xml;

namespace KSecure
{
    public class PublicIdentity
    {
        public string m_strEmailId = "";
        public string m_strKey = "";    // the .NET RSA public key XML (<RSAKeyValue>)
    }

    /// <summary>
    /// Local store of other people's public keys: one file per address (or domain) in PublicKeys\ under the base path,
    /// holding "<publickey><modifieddate/><mode/><gwa/><keydata><RSAKeyValue>...</RSAKeyValue></keydata></publickey>".
    /// </summary>
    public class Asymm
    {
        private const string PUBLIC_KEYS_FOLDER = "PublicKeys";

        public string fnAddTimeStamptToKeyXML(string strKeys, string strModifiedDate, string strMode, string strGWAURL)
        {
            // The three text values are escaped, but strKeys is inserted as raw XML, so keydata
            // holds the <RSAKeyValue> element that fnGetPublicKey later reads back with InnerXml.
            return "<publickey><modifieddate>" + SecurityElement.Escape(strModifiedDate) + "</modifieddate><mode>" + SecurityElement.Escape(strMode) +
                "</mode><gwa>" + SecurityElement.Escape(strGWAURL) + "</gwa><keydata>" + strKeys + "</keydata></publickey>";
        }

        /// <summary>
        /// Stores the key (as made by fnAddTimeStamptToKeyXML) under each of the ';'-separated addresses or domains.
        /// </summary>
        public bool fnAddPublicKey(string strEmails, string strKeyXml, string strBasePath)
        {
            bool bRetVal = true;
            try
            {
                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(Path.Combine(strBasePath, PUBLIC_KEYS_FOLDER));
                foreach (string strEmail in strEmails.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    File.WriteAllText(fnGetKeyFile(strEmail, strBasePath), strKeyXml);
                }
            }
            catch (Exception Ex)
            {
                bRetVal = false;
            }
            return bRetVal;
        }

        public bool fnUpdateContactKey(string strEmails, string strKeys, string strModifiedDate, string strMode, string strGWAURL, string str, string strBasePath)
        {
            return fnAddPublicKey(strEmails, fnAddTimeStamptToKeyXML(strKeys, strModifiedDate, strMode, strGWAURL), strBasePath);
        }

        public bool fnDeletePublicKeyFile(string strEmail, string strBasePath)
        {
            bool bRetVal = true;
            try
            {
                // File.Delete does not throw when the file is absent, so deleting an unknown
                // address still returns true.
                File.Delete(fnGetKeyFile(strEmail, strBasePath));
            }
            catch (Exception Ex)
            {
                bRetVal = false;
            }
            return bRetVal;
        }

        /// <summary>
        /// Looks up the stored key of an address, else of its domain. Returns "" when found, with strKeyAvailableModel
        /// and strModifiedDateTime set to the key's date; else the reason it was not found.
        /// </summary>
        public string fnGetPublicKey(string strEmail, ref string strKeyAvailableModel, ref bool bIsKeyAvailable, ref string strModifiedDateTime, ref string strKeyValuesInXML, string strBasePath)
        {
            string strRetVal = "";
            try
            {
                string strFile = fnGetKeyFile(strEmail, strBasePath);
                if (!File.Exists(strFile))
                {
                    // The text after '@' names the domain file; with no '@', IndexOf gives -1 and
                    // Substring(0) retries the same name.
                    strFile = fnGetKeyFile(strEmail.Substring(strEmail.IndexOf('@') + 1), strBasePath);
                }
                if (strEmail.Length > 0 && File.Exists(strFile))
                {
                    XmlDocument objXmlDoc = new XmlDocument();
                    objXmlDoc.XmlResolver = null;
                    objXmlDoc.Load(strFile);
                    // If either modifieddate or keydata is missing, the null dereference is caught
                    // and reported as a read failure.
                    strModifiedDateTime = objXmlDoc.DocumentElement.SelectSingleNode("modifieddate").InnerText;
                    strKeyValuesInXML = objXmlDoc.DocumentElement.SelectSingleNode("keydata").InnerXml;
                    strKeyAvailableModel = strModifiedDateTime;
                    bIsKeyAvailable = true;
                }
                else
                {
                    strRetVal = "No public key stored for " + strEmail;
                }
            }
            catch (Exception Ex)
            {
                strRetVal = "Failed to read the public key of " + strEmail + ", exception = " + Ex.Message;
            }
            return strRetVal;
        }

        public PublicIdentity fnGetPublicIdentity(string strEmail, string strBasePath)
        {
            PublicIdentity objRetVal = null;
            string strKeyAvailableModel = "";
            bool bIsKeyAvailable = false;
            string strModifiedDateTime = "";
            string strKeyValuesInXML = "";
            // An empty return string is the success signal; any message means null is returned.
            if (string.IsNullOrEmpty(fnGetPublicKey(strEmail, ref strKeyAvailableModel, ref bIsKeyAvailable, ref strModifiedDateTime, ref strKeyValuesInXML, strBasePath)))
            {
                objRetVal = new PublicIdentity();
                objRetVal.m_strEmailId = strEmail;
                objRetVal.m_strKey = strKeyValuesInXML;
            }
            return objRetVal;
        }

        private string fnGetKeyFile(string strEmail, string strBasePath)
        {
            return Path.Combine(strBasePath, PUBLIC_KEYS_FOLDER, strEmail.Trim().ToLowerInvariant() + ".xml");
        }
    }
}
