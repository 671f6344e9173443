/*
 * Carries records from a source PostgreSQL database into a destination one in sealed form. The
 * configuration row and not-yet-processed records are read from the source. Each record is
 * encrypted so either of two key holders can open it, the result is inserted into the destination,
 * and the source row is then flagged as processed. The holders' public keys and emails are kept in
 * fields set by fnGetSecureConfigrations, which must succeed before fnSecureRecord can produce
 * anything. Each public method other than the constructor catches its own exceptions and signals
 * failure through its return value plus a message in Error.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Npgsql;

namespace UBODataManager
{
    /// <summary>
    /// Reads the UBO configuration and records from the source database and writes the secured records to the
    /// destination database (schema: UBOSchema.sql).
    /// </summary>
    public class DataManager
    {
        private string m_strSourceCon;
        private string m_strDestCon;
        private string m_strUser1Key = "";
        private string m_strUser2Key = "";
        private string m_strUser1Email = "";
        private string m_strUser2Email = "";

        /// <summary>
        /// Message of the latest failure. No method clears it on success, so check return values
        /// first and read Error only after one reports failure.
        /// </summary>
        public string Error = "";

        public DataManager(string strSourceCon, string strDestCon)
        {
            m_strSourceCon = strSourceCon;
            m_strDestCon = strDestCon;
        }

        public UBOconfigurations fnGetUBOConfugrations()
        {
            UBOconfigurations objRetVal = null;
            try
            {
                using (NpgsqlConnection objCon = new NpgsqlConnection(m_strSourceCon))
                {
                    objCon.Open();
                    // Only the first row returned is used, and NULL columns become empty strings.
                    // No row gives null with a message in Error, the same result as a connection
                    // or query failure.
                    using (NpgsqlCommand objCmd = new NpgsqlCommand("SELECT UserOneIdentity, UserTwoIdentity, UBOAdminIdentity FROM UBOConfigurations LIMIT 1", objCon))
                    {
                        using (NpgsqlDataReader objReader = objCmd.ExecuteReader())
                        {
                            if (objReader.Read())
                            {
                                objRetVal = new UBOconfigurations();
                                objRetVal.UserOneIdentity = objReader.IsDBNull(0) ? "" : objReader.GetString(0);
                                objRetVal.UserTwoIdentity = objReader.IsDBNull(1) ? "" : objReader.GetString(1);
                                objRetVal.UBOAdminIdentity = objReader.IsDBNull(2) ? "" : objReader.GetString(2);
                            }
                            else
                            {
                                Error = "No row in UBOConfigurations.";
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                objRetVal = null;
                Error = Ex.Message;
            }
            return objRetVal;
        }

        public string fnGetSecureConfigrations(string strUser1Key, string strUser2Key, string strUser1Email, string strUser2Email)
        {
            string strRetVal = "";
            try
            {
                // Both keys are parsed before any field is assigned. If either XML is not a usable
                // RSA key, the earlier keys and emails stay unchanged and an empty string is
                // returned.
                foreach (string strKey in new string[] { strUser1Key, strUser2Key })
                {
                    using (RSACryptoServiceProvider objRsa = new RSACryptoServiceProvider())
                    {
                        objRsa.FromXmlString(strKey);
                    }
                }
                m_strUser1Key = strUser1Key;
                m_strUser2Key = strUser2Key;
                m_strUser1Email = strUser1Email;
                m_strUser2Email = strUser2Email;
                // Example: holders a@x and b@y give a@x;b@y.
                strRetVal = strUser1Email + ";" + strUser2Email;
            }
            catch (Exception Ex)
            {
                strRetVal = "";
                Error = "Public key not usable: " + Ex.Message;
            }
            return strRetVal;
        }

        public List<UBOSFRecord> fnGetUnprocessedRecrods(string strSFKey)
        {
            List<UBOSFRecord> lstRetVal = new List<UBOSFRecord>();
            try
            {
                using (NpgsqlConnection objCon = new NpgsqlConnection(m_strSourceCon))
                {
                    objCon.Open();
                    // The SF key is passed as a parameter. Processed rows are skipped whatever
                    // their status, while unprocessed rows with any status, Error included, are
                    // returned, lowest ID first.
                    using (NpgsqlCommand objCmd = new NpgsqlCommand("SELECT ID, QuatefenStatus, GivenName, FamilyName, Amendment FROM UBOSFRecords WHERE SFKey = @sfkey AND NOT QuatefenProcessed ORDER BY ID", objCon))
                    {
                        objCmd.Parameters.AddWithValue("sfkey", strSFKey);
                        using (NpgsqlDataReader objReader = objCmd.ExecuteReader())
                        {
                            while (objReader.Read())
                            {
                                UBOSFRecord objRecord = new UBOSFRecord();
                                objRecord.nRecordId = objReader.GetInt32(0);
                                objRecord.strQuatefenStatus = objReader.IsDBNull(1) ? "" : objReader.GetString(1);
                                objRecord.strGivenName = objReader.IsDBNull(2) ? "" : objReader.GetString(2);
                                objRecord.strFamilyName = objReader.IsDBNull(3) ? "" : objReader.GetString(3);
                                objRecord.strAmendment = objReader.IsDBNull(4) ? "" : objReader.GetString(4);
                                lstRetVal.Add(objRecord);
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                // A failure part-way through returns the records read so far rather than an empty
                // list, with the message in Error.
                Error = Ex.Message;
            }
            return lstRetVal;
        }

        /// <summary>
        /// The record as "<record><givenname/><familyname/><amendment/></record>", encrypted with KSecure.SymmIOS under a
        /// fresh random passphrase (256 bits, base64); that passphrase is encrypted with each key holder's RSA public key
        /// (OAEP). Result: "<secured><holder email="...">base64</holder><holder email="...">base64</holder><data>SymmIOS text</data></secured>".
        /// A key holder opens it with: RSA private key -> passphrase -> SymmIOS.Decrypt(data, passphrase).
        /// </summary>
        public string fnSecureRecord(UBOSFRecord objRecord)
        {
            string strRetVal = "";
            try
            {
                // A new 32-byte random value per record, base64-encoded to a 44-character
                // passphrase, so each record has its own encryption key.
                byte[] arrPass = new byte[32];
                using (RandomNumberGenerator objRandom = RandomNumberGenerator.Create())
                {
                    objRandom.GetBytes(arrPass);
                }
                string strPass = Convert.ToBase64String(arrPass);
                // XElement escapes the field values, so markup characters in a name or amendment
                // stay text inside the record XML.
                string strRecord = new XElement("record",
                    new XElement("givenname", objRecord.strGivenName),
                    new XElement("familyname", objRecord.strFamilyName),
                    new XElement("amendment", objRecord.strAmendment)).ToString();
                string strData = KSecure.SymmIOS.Encrypt(strRecord, strPass);
                // An empty result from SymmIOS.Encrypt means it failed; missing holder keys mean
                // fnGetSecureConfigrations has not succeeded. Either way the result is an empty
                // string.
                if (string.IsNullOrEmpty(strData) || string.IsNullOrEmpty(m_strUser1Key) || string.IsNullOrEmpty(m_strUser2Key))
                {
                    Error = "Failed to encrypt the record, or no secure configuration.";
                }
                else
                {
                    // Each holder gets its own RSA-encrypted copy of the same passphrase. If
                    // wrapping fails for either holder, the exception reaches the catch below and
                    // no envelope is returned.
                    strRetVal = new XElement("secured",
                        fnWrapPass(strPass, m_strUser1Key, m_strUser1Email),
                        fnWrapPass(strPass, m_strUser2Key, m_strUser2Email),
                        new XElement("data", strData)).ToString(SaveOptions.DisableFormatting);
                }
            }
            catch (Exception Ex)
            {
                strRetVal = "";
                Error = Ex.Message;
            }
            return strRetVal;
        }

        private XElement fnWrapPass(string strPass, string strKey, string strEmail)
        {
            // The stored public key XML is parsed again on each call. Encrypt with true selects
            // OAEP padding, which uses SHA-1 in RSACryptoServiceProvider. The 44-byte passphrase
            // fits OAEP's 86-byte limit even for a 1024-bit key.
            using (RSACryptoServiceProvider objRsa = new RSACryptoServiceProvider())
            {
                objRsa.FromXmlString(strKey);
                return new XElement("holder", new XAttribute("email", strEmail),
                    Convert.ToBase64String(objRsa.Encrypt(Encoding.UTF8.GetBytes(strPass), true)));
            }
        }

        public bool fnUpdateSecuredRecordsInDB(UBOSecuredData objSecured, UBOSFRecord objRecord)
        {
            bool bRetVal = true;
            try
            {
                // A null objSecured means the record could not be secured. Nothing is inserted,
                // and the source row is set to Error but still marked processed, so it is not
                // listed again.
                if (objSecured != null)
                {
                    using (NpgsqlConnection objCon = new NpgsqlConnection(m_strDestCon))
                    {
                        objCon.Open();
                        using (NpgsqlCommand objCmd = new NpgsqlCommand("INSERT INTO UBOSecuredData (QuatefenID, Name, SFID, SecuredData) VALUES (@id, @name, @sfid, @data)", objCon))
                        {
                            objCmd.Parameters.AddWithValue("id", objSecured.QuatefenID);
                            objCmd.Parameters.AddWithValue("name", objSecured.Name);
                            objCmd.Parameters.AddWithValue("sfid", objSecured.SFID);
                            objCmd.Parameters.AddWithValue("data", objSecured.SecuredData);
                            objCmd.ExecuteNonQuery();
                        }
                    }
                }
                // The source row is marked only after the insert succeeds. If the insert throws,
                // the update is skipped and the record stays unprocessed, so
                // fnGetUnprocessedRecrods lists it again. The two writes use separate connections
                // with no shared transaction, so a failing update leaves the inserted row in the
                // destination.
                using (NpgsqlConnection objCon = new NpgsqlConnection(m_strSourceCon))
                {
                    objCon.Open();
                    using (NpgsqlCommand objCmd = new NpgsqlCommand("UPDATE UBOSFRecords SET QuatefenStatus = @status, QuatefenProcessed = true WHERE ID = @id", objCon))
                    {
                        objCmd.Parameters.AddWithValue("status", objSecured != null ? "Secured" : "Error");
                        objCmd.Parameters.AddWithValue("id", objRecord.nRecordId);
                        objCmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception Ex)
            {
                bRetVal = false;
                Error = Ex.Message;
            }
            return bRetVal;
        }
    }
}
