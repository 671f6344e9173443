/*
 * Holds the settings of a source and a destination database connection, a key string and a
 * frequency, and persists them to EvreLor.dat in the assembly folder. fnGetXML and SetXML convert
 * between the fields and a flat <config> element. SaveConfigurations encrypts that XML with
 * SymmIOS and writes it, and LoadConfigurations reads and decrypts it and hands it back to SetXML.
 * The two XML methods must use the same element names, since SetXML silently ignores any name it
 * does not know. Every method reports failure through its return value rather than by throwing.
 */
using System;
using UBODataManager;
using System.Xml;
using System.Xml.Linq;
using System.IO;

namespace EvreLor
{
    public class VaultServiceConfig
    {
        public string strSourceServer = "";
        public string strSourceDB = "";
        public string strSourceUsername = "";
        public string strSourcePassword = "";

        public string strDestServer = "";
        public string strDestDB = "";
        public string strDestUsername = "";
        public string strDestPassword = "";

        public string strSFKey = "";

        /// <summary>
        /// Default used until nfreq is loaded, and also the value SetXML falls back to when nfreq
        /// is not an integer.
        /// </summary>
        public int nFrequency = 300;

        public string fnGetXML()
        {
            string strRetVal = "";
            try
            {
                // One child per field, in a fixed order; nFrequency is written as its decimal
                // string so SetXML can parse it back.
                XElement elkeyConfig = new XElement("config",
                               new XElement("source_server", this.strSourceServer),
                               new XElement("source_db", this.strSourceDB),
                               new XElement("source_username", this.strSourceUsername),
                               new XElement("source_password", this.strSourcePassword),
                               new XElement("dest_server", this.strDestServer),
                               new XElement("dest_db", this.strDestDB),
                               new XElement("dest_username", this.strDestUsername),
                               new XElement("dest_password", this.strDestPassword),
                               new XElement("sfkey", this.strSFKey),
                               new XElement("nfreq", this.nFrequency.ToString()));

                strRetVal = elkeyConfig.ToString();
            }
            catch (Exception Ex)
            {
                // An empty string tells SaveConfigurations to write nothing.
                strRetVal = "";
            }

            return strRetVal;
        }




        public Boolean SetXML(string strXML)
        {
            Boolean bRetVal = true;
            try
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, external DTDs and entities referenced by the text are not
                // fetched.
                doc.XmlResolver = null;
                doc.LoadXml(strXML);



                // Walks only the root's direct children. Elements absent from the XML leave their
                // field at its current value, and when an element repeats, the last one wins.
                for (int intCounter = 0; intCounter < doc.DocumentElement.ChildNodes.Count; intCounter++)
                {
                    XmlNode curNode = doc.DocumentElement.ChildNodes[intCounter];
                    string strFieldName = curNode.Name;
                    string strFieldValue = curNode.InnerText;
                    switch (strFieldName)
                    {

                        case "source_server":
                            {
                                this.strSourceServer = strFieldValue;
                                break;
                            }
                        case "source_db":
                            {
                                this.strSourceDB = strFieldValue;
                                break;
                            }
                        case "source_username":
                            {
                                this.strSourceUsername = strFieldValue;
                                break;
                            }
                        case "source_password":
                            {
                                this.strSourcePassword = strFieldValue;
                                break;
                            }

                        case "dest_server":
                            {
                                this.strDestServer = strFieldValue;
                                break;
                            }
                        case "dest_db":
                            {
                                this.strDestDB = strFieldValue;
                                break;
                            }
                        case "dest_username":
                            {
                                this.strDestUsername = strFieldValue;
                                break;
                            }
                        case "dest_password":
                            {
                                this.strDestPassword = strFieldValue;
                                break;
                            }
                        case "sfkey":
                            {
                                this.strSFKey = strFieldValue;
                                break;
                            }
                        case "nfreq":
                            {
                                // A non-numeric or out-of-range value such as "abc" or
                                // "99999999999" makes Convert.ToInt32 throw, so nFrequency becomes
                                // 300 rather than keeping its earlier value.
                                int nnfreq = 300;
                                try
                                {
                                    nnfreq = Convert.ToInt32(strFieldValue);
                                }
                                catch (Exception Ex)
                                {
                                    
                                }
                                this.nFrequency = nnfreq;
                                
                                break;
                            }
                        default:
                            {
                                break;
                            }
                    }
                }
            }
            catch (Exception Ex)
            {
                // Reached when the text is not well-formed XML; LoadXml fails before the loop, so
                // no field is changed.
                bRetVal = false;
            }
            return bRetVal;
        }

        public Boolean LoadConfigurations()
        {
            Boolean bRetVal = true;
            try
            {
                // Trimming a trailing backslash first keeps the joined path from containing a
                // doubled separator.
                string strFileName = Utility.fnGetAppBasePath().TrimEnd(new char[] { '\\' }) + "\\EvreLor.dat";
                // A missing or empty file is not an error: the method returns true and the fields
                // keep their current values.
                if (File.Exists(strFileName))
                {
                    string strEncXML = File.ReadAllText(strFileName);
                    if (!string.IsNullOrEmpty(strEncXML))
                    {
                        string strXML = "";
                        // Decrypt fills strXML through the ref argument; if it leaves it empty,
                        // the fields stay as they are.
                        KSecure.SymmIOS.Decrypt(strEncXML, KSecure.Constants.PASS, ref strXML);
                        if (!string.IsNullOrEmpty(strXML))
                        {
                            this.SetXML(strXML);
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                bRetVal = false;
            }
            return bRetVal;
        }

        public Boolean SaveConfigurations()
        {
            Boolean bRetVal = true;
            try
            {
                // Ensures the assembly folder exists before the write; fnCheckDirectory logs
                // rather than throws on failure.
                Utility.fnCheckDirectory(Utility.fnGetAppBasePath());
                string strFileName = Utility.fnGetAppBasePath().TrimEnd(new char[] {'\\'}) + "\\EvreLor.dat";
                string strXML = "";
                strXML = this.fnGetXML();
                if (!string.IsNullOrEmpty(strXML))
                {
                    // Uses the same SymmIOS call and pass value as LoadConfigurations, so a file
                    // written here can be read back there.
                    string strEncXML = KSecure.SymmIOS.Encrypt(strXML, KSecure.Constants.PASS);
                    if (!string.IsNullOrEmpty(strEncXML))
                    {
                        // WriteAllText replaces any existing file, so each save stores the whole
                        // configuration.
                        File.WriteAllText(strFileName, strEncXML);
                    }
                }
            }
            catch (Exception Ex)
            {
                bRetVal = false;
            }
            return bRetVal;
        }
    }
}
