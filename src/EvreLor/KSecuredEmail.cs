/*
 * Holds one account's key record: identity, stored key text, validity, status, client settings,
 * and storage, geofence and policy options. fnGetData writes the record as an <email> XML string
 * for the local metadata store, and fnSetData reads such a string back by matching each child
 * element to a field by name. The password lives only in memory, encrypted under
 * Symm.fnGetDynamicPassword(). The Keys and fnGetOldKeyAt getters decrypt stored keys with it, so
 * Keys reads empty until UserPass is set. S/MIME entries are KSMimeKey objects, each of which
 * writes and reads its own <smimekey> element.
 */
using System;
using System.Security.Cryptography; //for Encrypt
using System.Text; //for UTFEncoding
using System.Web;
using System.Security; //for SecurityElement
using System.Collections.Generic;
using System.Xml;
using System.Collections; //For ArrayList

using KSecure;
using EvreLor;
using System.ServiceProcess;

namespace EvreLor
{
    /// <summary>
    /// Only part of this state goes through fnGetData and fnSetData. The password, Authenticated,
    /// AuthenticatedForCurrentList, Enabled, ShowSecureConfirmDialog, SaveAuthenticationForSession,
    /// AddQuatefenText, InviteChecked, LastLoginTime and gssInitialized are not written. On an
    /// object rebuilt through fnSetData they therefore hold constructor defaults. A new field must
    /// be added to both methods before it persists.
    /// </summary>
    public class KSecuredEmail
    {
        private String m_strEmailID;
        private String m_strUsername;

        /// <summary>
        /// Key text exactly as it was last set or read from &lt;key&gt;; the Keys getter decrypts
        /// it with UserPass. fnGetData writes it unescaped and fnSetData reads it back with
        /// InnerXml, so it round-trips as long as it forms valid XML content.
        /// </summary>
        private String m_strPrivatePublicKey;

        private String m_strValidFrom;
        private String m_strValidTo;

        private String m_strMode;   //Normal/EnterPrise
        private String m_strStatus; //Active/Expired/ForceExpired


        private String m_strCreatedOn;
        /// <summary>
        /// Old keys in stored form, one string per entry; fnAddOldKey and fnSetData append to it,
        /// and fnGetOldKeyAt decrypts entries on read.
        /// </summary>
        private ArrayList m_arrOldKeys;


        /// <summary>
        /// UserPass in encrypted form; only the UserPass setter assigns it, and fnGetData does not
        /// write it.
        /// </summary>
        private String m_strRawPass;
        
        /// <summary>
        /// Configuration fragment written raw inside &lt;config&gt; and read back with InnerXml, so
        /// it is kept as markup rather than flattened to text.
        /// </summary>
        private String m_strConfigXML;

        private bool m_bAuthenticateWhileSending;


        //Volatile Members
        private bool m_bAuthenticated; //For Security Reasons
        /// <summary>
        /// Written and read as the raw inner XML of &lt;publickey&gt;, the same way as the key
        /// field.
        /// </summary>
        private String m_strPublicKey;
        private bool m_bAuthenticatedForCurrentList;

        //Client Configuration Parameters
        private bool m_bEnabled = true;
        private bool m_bShowSecureConfirmDialog = true;
        /// <summary>
        /// The constructor sets this to false, which overrides the initializer here.
        /// </summary>
        private bool m_bSaveAuthenticationForSession = true;
        private bool m_bAddQuatefenText = true;
        private bool m_bInviteChecked = true;
        private int m_iResellerId = 1;
        private String m_strResellerImage = "";
        private bool m_bAllowNotifications;
        private String m_strAccountName = "";
        /// <summary>
        /// -1 stays in place when the NRReason element is absent or empty.
        /// </summary>
        private int m_nReasonForNotRegistered = -1;
        /// <summary>
        /// The constructor sets 0, overriding this 10; a non-empty &lt;timeout&gt; read by
        /// fnSetData replaces either value.
        /// </summary>
        private int m_nTimeoutInMins = 10;

        /// <summary>
        /// Starts at DateTime.MinValue and is not persisted.
        /// </summary>
        private DateTime m_lastLoginTime;
        private List<KSMimeKey> m_sMimeKeys;
        /// <summary>
        /// The constructor fills in the default service address. fnSetData replaces it only with a
        /// non-empty &lt;service_endpoint&gt;, so an empty element keeps the current value.
        /// </summary>
        private String m_strServiceEndPoint = "";

        /// <summary>
        /// Written and read as a plain integer; a non-numeric value in the XML makes
        /// Convert.ToInt32 throw and ends fnSetData.
        /// </summary>
        private int m_nKeyType;
        private String m_strPolicyText = "";

        /// <summary>
        /// Written raw inside &lt;li&gt; and read back with InnerXml, so any markup it holds is
        /// carried as XML.
        /// </summary>
        public string strLicensingInfo;


        //Getters and Setters
        public String EmailId
        {
            get
            {
                return m_strEmailID;
            }
            set
            {
                m_strEmailID = value;
            }
        }


        public String Username
        {
            get
            {
                return m_strUsername;
            }
            set
            {
                m_strUsername = value;
            }
        }



        /// <summary>
        /// Get and set are not symmetric: set stores the text as given, and get returns it
        /// decrypted with UserPass. For example, with UserPass never set, reading Keys returns an
        /// empty string rather than the stored text. Once UserPass holds p, it returns the stored
        /// text decrypted with p.
        /// </summary>
        public String Keys
        {
            get
            {
                string strKeys = "";
                string tstrDynamicPassword = UserPass;
                if (tstrDynamicPassword.Length > 0)
                {
                    // The decrypted text comes back through the ref argument; strKeys starts
                    // empty, so if Decrypt leaves it unchanged the getter returns "".
                    Symm.Decrypt(m_strPrivatePublicKey, tstrDynamicPassword, ref strKeys);
                }
                return strKeys;

            }
            set
            {
                m_strPrivatePublicKey = value;
            }
        }



        public String ValidFrom
        {
            get
            {
                return m_strValidFrom;
            }
            set
            {
                m_strValidFrom = value;
            }
        }


        public String ValidTo
        {
            get
            {
                return m_strValidTo;
            }
            set
            {
                m_strValidTo = value;
            }
        }



        public String Mode
        {
            get
            {
                return m_strMode;
            }
            set
            {
                m_strMode = value;
            }
        }


        public String Status
        {
            get
            {
                return m_strStatus;
            }
            set
            {
                m_strStatus = value;
            }
        }

        public String CreatedOn
        {
            get
            {
                return m_strCreatedOn;
            }
            set
            {
                m_strCreatedOn = value;
            }
        }

        /// <summary>
        /// Appends the key as given, with no encryption. fnGetOldKeyAt later decrypts entries with
        /// UserPass, so the value added should be in the stored form that the &lt;old_key&gt;
        /// elements hold.
        /// </summary>
        public void fnAddOldKey(String strKey)
        {
            if (m_arrOldKeys == null)
            {
                m_arrOldKeys = new ArrayList();
            }
            m_arrOldKeys.Add(strKey);
        }


        public bool Enabled
        {
            get
            {
                return m_bEnabled;
            }
            set
            {
                m_bEnabled = value;
            }
        }

        public bool ShowSecureConfirmDialog
        {
            get
            {
                return m_bShowSecureConfirmDialog;
            }
            set
            {
                m_bShowSecureConfirmDialog = value;
            }

        }

        public bool SaveAuthenticationForSession
        {
            get
            {
                return m_bSaveAuthenticationForSession;
            }
            set
            {
                m_bSaveAuthenticationForSession = value;
            }
        }

        public bool AddQuatefenText
        {
            get
            {
                return m_bAddQuatefenText;
            }
            set
            {
                m_bAddQuatefenText = value;
            }
        }

        public String ConfigXML
        {
            get
            {
                return m_strConfigXML;
            }
            set
            {
                m_strConfigXML = value;
            }
        }

        public bool InviteChecked
        {
            get
            {
                return m_bInviteChecked;
            }
            set
            {
                m_bInviteChecked = value;
            }
        }

        /// <summary>
        /// Persisted through bool.ToString(), so it appears in the XML as True or False.
        /// </summary>
        public bool AuthenticateWhileSending
        {
            get
            {
                return m_bAuthenticateWhileSending;
            }
            set
            {
                m_bAuthenticateWhileSending = value;
            }
        }



        #region Volatile Members
        //Volatile Members
        public String UserPass
        {
            // Decrypts the stored password with a fresh key from Symm.fnGetDynamicPassword() on
            // every read, so no field holds the plain text.
            get
            {
                String strToUSeToDecryptPass = Symm.fnGetDynamicPassword();
                String tstrPass = "";
                Symm.Decrypt(m_strRawPass, strToUSeToDecryptPass, ref tstrPass);

                return tstrPass;
            }
            set
            {
                // An empty value is ignored and any earlier password stays, so this setter cannot
                // clear it.
                if (value.Length > 0)
                {
                    String strToUSeToDecryptPass = Symm.fnGetDynamicPassword();

                    // Encrypted under the same dynamic key that the getter uses to decrypt.
                    m_strRawPass = Symm.Encrypt(value, strToUSeToDecryptPass);
                    value = m_strRawPass;
                }

            }
        }


        /// <summary>
        /// Apart from the constructor, which sets false, this class never changes or persists it;
        /// callers own its value.
        /// </summary>
        public bool Authenticated
        {
            get
            {
                return m_bAuthenticated;
            }
            set
            {
                m_bAuthenticated = value;
            }
        }
        #endregion

        #region Old Key
        /// <summary>
        /// Returns the old key at iIndex decrypted with UserPass, or an empty string for an
        /// out-of-range index. Unlike Keys, when UserPass is empty it returns the stored text
        /// undecrypted.
        /// </summary>
        public String fnGetOldKeyAt(int iIndex)
        {
            string strRetKey = "";
            // With two stored keys, index 0 and index 1 are valid; 2 or -1 fall through to the
            // empty result.
            if ((m_arrOldKeys != null) && (iIndex < m_arrOldKeys.Count) && (iIndex >= 0))
            {
                strRetKey = (string)m_arrOldKeys[iIndex];

                string dencKeys = "";
                // UserPass is decrypted anew on each call, so a password changed between calls
                // takes effect at once.
                string tstrDynamicPassword = UserPass;
                if (tstrDynamicPassword.Length > 0)
                {
                    Symm.Decrypt(strRetKey, tstrDynamicPassword, ref dencKeys);
                    strRetKey = dencKeys;
                }

            }
            return strRetKey;
        }

        /// <summary>
        /// Pairs with fnGetOldKeyAt: valid indexes run from 0 to this count minus one, and an empty
        /// list gives 0.
        /// </summary>
        public int fnGetOldKeyCount()
        {
            int iRetCount = 0;
            if (m_arrOldKeys != null)
            {
                iRetCount = m_arrOldKeys.Count;
            }
            return iRetCount;
        }
        #endregion

        public String PublicKey
        {
            get
            {
                return m_strPublicKey;
            }
            set
            {
                m_strPublicKey = value;
            }
        }

        /// <summary>
        /// Not persisted; outside the constructor nothing in this class assigns it.
        /// </summary>
        public bool AuthenticatedForCurrentList
        {
            get
            {
                return m_bAuthenticatedForCurrentList;
            }
            set
            {
                m_bAuthenticatedForCurrentList = value;


            }
        }

        /// <summary>
        /// Defaults to 1; fnSetData keeps the current value when &lt;reseller_id&gt; is empty.
        /// </summary>
        public int ResellerId
        {
            get
            {
                return m_iResellerId;
            }
            set
            {
                m_iResellerId = value;
            }
        }

        public String ResellerImage
        {
            get
            {
                return m_strResellerImage;
            }
            set
            {
                m_strResellerImage = value;
            }
        }


        public bool AllowNotifications
        {
            get
            {
                return m_bAllowNotifications;
            }
            set
            {
                m_bAllowNotifications = value;
            }
        }

        public String AccountName
        {
            get
            {
                return m_strAccountName;
            }
            set
            {
                m_strAccountName = value;
            }
        }

        public int ReasonForNotRegistered
        {
            get
            {
                return m_nReasonForNotRegistered;
            }
            set
            {
                m_nReasonForNotRegistered = value;
            }
        }

        public int TimeoutInMins
        {
            get
            {
                return m_nTimeoutInMins;
            }
            set
            {
                m_nTimeoutInMins = value;
            }
        }


        public DateTime LastLoginTime
        {
            get
            {
                return m_lastLoginTime;
            }
            set
            {
                 m_lastLoginTime = value;
            }
        }

        /// <summary>
        /// The setter replaces the whole list. fnGetData reads its Count and fnSetData adds to it,
        /// so it must not be null when either method runs.
        /// </summary>
        public List<KSMimeKey> SMIMEKeys
        {
            get
            {
                return m_sMimeKeys;
            }
            set
            {
                m_sMimeKeys = value;
            }
        }

        public String ServiceEndPoint
        {
            get
            {
                return m_strServiceEndPoint;
            }
            set
            {
                m_strServiceEndPoint = value;
            }
        }

        public int KeyType
        {
            get
            {
                return m_nKeyType;
            }
            set
            {
                m_nKeyType = value;
            }
        }

        /// <summary>
        /// Written with ToString, even when it is 0, and read with Convert.ToInt64; an unparsable
        /// value is skipped and the previous value is kept.
        /// </summary>
        public long total_space
        {
            get; set;
        }

        /// <summary>
        /// The constructor does not set region, bucket, awslid or awsp, so they start null.
        /// fnGetData then writes empty elements, because SecurityElement.Escape returns null for
        /// null and concatenation treats null as empty.
        /// </summary>
        public string region
        {
            get; set;
        }

        public string bucket
        {
            get; set;
        }

        public string awslid
        {
            get; set;
        }

        public string awsp
        {
            get; set;
        }

        public string store_email_to_gss_folder
        {
            get; set;
        }

        /// <summary>
        /// Persisted as lowercase true/false in &lt;force_encryption&gt;; on read, only a
        /// case-insensitive "true" sets it.
        /// </summary>
        public bool forceEncryption
        {
            get; set;
        }

        /// <summary>
        /// Defaults to true. On read, only a case-insensitive "false" turns it off, so any other
        /// text, including an empty element, leaves it on.
        /// </summary>
        public bool autoUpdate
        {
            get; set;
        }

        /// <summary>
        /// Stored in the XML encrypted with SymmIOS under Constants.IOSEXCHANGE, and left out
        /// entirely when it is null or empty.
        /// </summary>
        public string htmlBody
        {
            get; set;
        }

        public bool geofenceEnabled
        {
            get; set;
        }

        public string geofencedEmail
        {
            get; set;
        }

        /// <summary>
        /// Handled like htmlBody: encrypted into &lt;geofenced_html&gt;, and only when non-empty.
        /// </summary>
        public string geofencedHtmlTemplate
        {
            get; set;
        }

        /// <summary>
        /// Not persisted; the constructor sets it false, and nothing else in this class changes it.
        /// </summary>
        public bool gssInitialized
        {
            get; set;
        }

        public string acceptance_reference
        {
            get; set;
        }

        public string gss_upload_mode
        {
            get; set;
        }

        public bool apply_sender_domain_policy
        {
            get;set;
        }

        /// <summary>
        /// Written inside CDATA, so it is not escaped and must not itself contain the sequence
        /// "]]&gt;"; fnSetData reads it back as inner text.
        /// </summary>
        public string strPrivateGssKeyValueRef
        {
            get; set;
        }
        
        public bool protect_attachments
        {
            get; set;
        }

        public bool allow_valid_from
        {
            get; set;
        }

        /// <summary>
        /// Written in CDATA like strPrivateGssKeyValueRef, so the same "]]&gt;" restriction
        /// applies.
        /// </summary>
        public string sp_prompt
        {
            get; set;
        }

        public bool allow_recall
        {
            get; set;
        }

        //Constructor
        public KSecuredEmail()
        {
            // Runs after the field initializers and overrides some of them:
            // SaveAuthenticationForSession becomes false and TimeoutInMins becomes 0. String
            // fields start empty, except region, bucket, awslid, awsp and the stored password,
            // which stay null.
            m_strEmailID = "";
            m_strUsername = "";

            m_strPrivatePublicKey = "";
            m_strValidFrom = "";
            m_strValidTo = "";
            m_strMode = "";
            m_strStatus = "";
            m_strCreatedOn = "";
            m_arrOldKeys = new ArrayList();
            m_strPublicKey = "";

            m_strConfigXML = "";
            m_bAddQuatefenText = true;

            m_bAuthenticated = false;
            m_bShowSecureConfirmDialog = true;

            m_bAuthenticatedForCurrentList = false;
            m_bSaveAuthenticationForSession = false;
            m_bEnabled = true;
            m_iResellerId = 1;
            m_strResellerImage = "";

            m_bAllowNotifications = false;
            m_strAccountName = "";

            m_nReasonForNotRegistered = -1;
            m_nTimeoutInMins = 0;

            m_lastLoginTime = DateTime.MinValue;
            m_sMimeKeys = new List<KSMimeKey>();

            m_strServiceEndPoint = "https://service.example/GWPService.asmx";
            m_bAuthenticateWhileSending = false;

            m_nKeyType = 0;

            store_email_to_gss_folder = "";

            gssInitialized = false;
            forceEncryption = false;

            autoUpdate = true;

            htmlBody = "";

            geofenceEnabled = false;
            geofencedEmail = "";
            geofencedHtmlTemplate = "";

            acceptance_reference = "";

            // Defaults to "cloud"; fnSetData replaces it with whatever <gss_upload_mode> holds,
            // even an empty string.
            gss_upload_mode = "cloud";

            apply_sender_domain_policy = false;
            strPrivateGssKeyValueRef = "";

            protect_attachments = false;
            allow_valid_from = false;

            allow_recall = false;
            sp_prompt = "";

            strLicensingInfo = "";
        }

        //For Inserting/Updating Data in the Local METADATA DB
        public String fnGetData()
        {
            // Builds the <email> record by string concatenation in a fixed element order;
            // fnSetData matches elements by name, not by position. Text fields are escaped with
            // SecurityElement.Escape. key, publickey, config, li and the S/MIME serial and data go
            // in raw, and the two CDATA fields go in unescaped.
            String strXML = "";
            // The password element is always written empty; the password itself stays in memory
            // only.
            String strPassword = "";
            strXML = strXML + "<email>" + "<id>" + SecurityElement.Escape(m_strEmailID) + "</id>" + "<username>" +
                                    SecurityElement.Escape(m_strUsername) + "</username>" + "<password>" + strPassword +
                                    "</password>";

            strXML = strXML + "<key>" + m_strPrivatePublicKey + "</key>" + "<publickey>" +
                                              m_strPublicKey + "</publickey>" + "<validfrom>" +
                                              SecurityElement.Escape(m_strValidFrom) + "</validfrom>" + "<validto>" +
                                              SecurityElement.Escape(m_strValidTo) + "</validto>";

            strXML = strXML + "<mode>" + SecurityElement.Escape(m_strMode) + "</mode>" + "<status>" +
                                               SecurityElement.Escape(m_strStatus) + "</status>" + "<keydate>" +
                                               SecurityElement.Escape(m_strCreatedOn) + "</keydate>" + "<config>" +
                                               m_strConfigXML + "</config>" + "<reseller_id>" + m_iResellerId.ToString() + "</reseller_id>";

            strXML = strXML + "<reseller_image_name>" + SecurityElement.Escape(m_strResellerImage) + "</reseller_image_name>";

            string tstrAllowNotifications = "";
            // These flags are spelled as lowercase true/false, while authenticate_while_sending
            // and sender_domain_policy below use bool.ToString(), which gives True/False. The
            // readers compare without regard to case, so both forms load.
            if (m_bAllowNotifications == true)
            {
                tstrAllowNotifications = "true";
            }
            else
            {
                tstrAllowNotifications = "false";
            }
            strXML = strXML + "<addons_allow_notifications>" + tstrAllowNotifications + "</addons_allow_notifications>";

            strXML = strXML + "<account_name>" + SecurityElement.Escape(m_strAccountName) + "</account_name>";
            strXML = strXML + "<NRReason>" + m_nReasonForNotRegistered.ToString() + "</NRReason>";
            strXML = strXML + "<timeout>" + m_nTimeoutInMins.ToString() + "</timeout>";
            strXML = strXML + "<service_endpoint>" + SecurityElement.Escape(m_strServiceEndPoint) + "</service_endpoint>";

            strXML = strXML + "<authenticate_while_sending>" + m_bAuthenticateWhileSending.ToString() + "</authenticate_while_sending>";
            strXML = strXML + "<key_type>" + m_nKeyType.ToString() + "</key_type>";
            strXML = strXML + "<total_space>" + total_space.ToString() + "</total_space>";
            strXML = strXML + "<region>" + SecurityElement.Escape(region) + "</region>";
            strXML = strXML + "<bucket>" + SecurityElement.Escape(bucket) + "</bucket>";

            strXML = strXML + "<awslid>" + SecurityElement.Escape(awslid) + "</awslid>";
            strXML = strXML + "<awsp>" + SecurityElement.Escape(awsp) + "</awsp>";

            strXML = strXML + "<store_email_to_gss_folder>" + SecurityElement.Escape(store_email_to_gss_folder) + "</store_email_to_gss_folder>";

            string tstrForceEncryption = "";
            if (forceEncryption == true)
            {
                tstrForceEncryption = "true";
            }
            else
            {
                tstrForceEncryption = "false";
            }
            strXML = strXML + "<force_encryption>" + tstrForceEncryption + "</force_encryption>";


            string tstrAutoUpdate = "";
            if (autoUpdate)
            {
                tstrAutoUpdate = "true";
            }
            else
            {
                tstrAutoUpdate = "false";
            }
            strXML = strXML + "<auto_update>" + tstrAutoUpdate + "</auto_update>";
            strXML = strXML + "<ref>" + SecurityElement.Escape(acceptance_reference) + "</ref>";

            // Omitted when empty, so reloading into an existing object leaves its htmlBody as it
            // was instead of clearing it.
            if (!string.IsNullOrEmpty(htmlBody))
            {
                string tstrEnc = SymmIOS.Encrypt(htmlBody, Constants.IOSEXCHANGE);

                strXML = strXML + "<html_body>" + tstrEnc + "</html_body>";
            }

            string tstrGeofenceEnabled = "";
            if (geofenceEnabled)
            {
                tstrGeofenceEnabled = "true";
            }
            else
            {
                tstrGeofenceEnabled = "false";
            }
            strXML = strXML + "<geofence_enabled>" + tstrGeofenceEnabled + "</geofence_enabled>";
            strXML = strXML + "<geofence_email>" + SecurityElement.Escape(geofencedEmail) + "</geofence_email>";

            strXML = strXML + "<sender_domain_policy>" + apply_sender_domain_policy.ToString() + "</sender_domain_policy>";

            // CDATA keeps the reference unescaped; fnSetData reads it back through InnerText,
            // which strips the wrapper.
            strXML = strXML + "<gss_ref><![CDATA["+strPrivateGssKeyValueRef+"]]></gss_ref>";

            if (!string.IsNullOrEmpty(geofencedHtmlTemplate))
            {
                string tstrEnc = SymmIOS.Encrypt(geofencedHtmlTemplate,Constants.IOSEXCHANGE);

                strXML = strXML + "<geofenced_html>" + tstrEnc + "</geofenced_html>";
            }


            strXML = strXML + "<gss_upload_mode>"+SecurityElement.Escape(gss_upload_mode)+"</gss_upload_mode>";

            string tstrProtectAttachments = "";
            if (protect_attachments)
            {
                tstrProtectAttachments = "true";
            }
            else
            {
                tstrProtectAttachments = "false";
            }
            strXML = strXML + "<protect_attachments>" + tstrProtectAttachments + "</protect_attachments>";

            string tstrAllowValidFrom = "";
            if(allow_valid_from)
            {
                tstrAllowValidFrom = "true";
            }
            else
            {
                tstrAllowValidFrom = "false";
            }
            strXML = strXML + "<allow_valid_from>" + tstrAllowValidFrom + "</allow_valid_from>";

            strXML = strXML + "<sp_prompt><![CDATA[" + sp_prompt + "]]></sp_prompt>";

            string tstrAllowRecall = "";
            if (allow_recall)
            {
                tstrAllowRecall = "true";
            }
            else
            {
                tstrAllowRecall = "false";
            }
            strXML = strXML + "<allow_recall>" + tstrAllowRecall + "</allow_recall>";



            // Inserted raw rather than escaped, matching the InnerXml read in fnSetData.
            strXML = strXML + "<li>" + strLicensingInfo + "</li>";

            // Old keys are escaped here and read back with InnerText, which unescapes them; for
            // example, "a&b" is written as "a&amp;b" and loads as "a&b".
            for (int i = 0; i < m_arrOldKeys.Count; i++)
            {
                String strKey = (String)m_arrOldKeys[i];
                strXML = strXML + "<old_key>" + SecurityElement.Escape(strKey) + "</old_key>";
            }


            // Each KSMimeKey writes its own <smimekey> element, and fnSetData hands each one back
            // to KSMimeKey.SetXML.
            for (int i = 0; i < m_sMimeKeys.Count; i++)
            {
                KSMimeKey sKey = m_sMimeKeys[i];
                strXML = strXML + sKey.GetXML();
            }


            strXML = strXML + "</email>";

            return strXML;
        }

        //For Fetching Data from the Local METADATA DB
        public bool fnSetData(String strDataXML)
        {
            // Fills fields from the direct children of the root element; the root's name is not
            // checked. Elements may come in any order. Unknown names are ignored, absent ones
            // leave fields untouched, and a repeated scalar element keeps its last value. Returns
            // false if parsing or any conversion throws.
            bool bRetVal = true;
            try
            {
                XmlDocument objXMLDOC = new XmlDocument();
                // With no resolver, external entities or DTD references in the stored XML are not
                // fetched.
                objXMLDOC.XmlResolver = null;
                objXMLDOC.LoadXml(strDataXML);
                XmlNodeList objXMLNODEList = objXMLDOC.DocumentElement.ChildNodes;
                if (objXMLNODEList != null)
                {
                    foreach (XmlNode objXMLNode in objXMLNODEList)
                    {
                        String strNodeName = objXMLNode.Name;
                        // Names are matched case-sensitively, so an element named <ID> is ignored.
                        switch (strNodeName)
                        {
                            case "id":
                                {
                                    // id and username are read as text, which undoes the escaping
                                    // applied in fnGetData.
                                    m_strEmailID = objXMLNode.InnerText;
                                    break;
                                }

                            case "username":
                                {
                                    m_strUsername = objXMLNode.InnerText;
                                    break;
                                }
                            case "key":
                                {
                                    // InnerXml mirrors the raw write in fnGetData, so markup
                                    // inside the key is kept instead of flattened to text.
                                    m_strPrivatePublicKey = objXMLNode.InnerXml;
                                    break;
                                }

                            case "publickey":
                                {
                                    m_strPublicKey = objXMLNode.InnerXml;
                                    break;
                                }
                            case "validfrom":
                                {
                                    m_strValidFrom = objXMLNode.InnerText;
                                    break;
                                }
                            case "validto":
                                {
                                    m_strValidTo = objXMLNode.InnerText;
                                    break;
                                }
                            case "mode":
                                {
                                    m_strMode = objXMLNode.InnerText;
                                    break;
                                }

                            case "status":
                                {
                                    m_strStatus = objXMLNode.InnerText;
                                    break;
                                }
                            case "keydate":
                                {
                                    m_strCreatedOn = objXMLNode.InnerText;
                                    break;
                                }
                            case "old_key":
                                {
                                    // Appends to the existing list, so calling fnSetData twice on
                                    // one object holds each old key twice.
                                    m_arrOldKeys.Add(objXMLNode.InnerText);
                                    break;
                                }
                            case "config":
                                {
                                    m_strConfigXML = objXMLNode.InnerXml;
                                    break;
                                }
                            case "reseller_id":
                                {
                                    String strVal = objXMLNode.InnerText;
                                    if (strVal.Length > 0)
                                    {
                                        // An empty value keeps the default of 1. A value such as
                                        // "abc" throws a FormatException that ends the parse, so
                                        // later elements such as <timeout> are never read.
                                        m_iResellerId = Convert.ToInt32(strVal);
                                    }
                                    break;
                                }
                            case "reseller_image_name":
                                {
                                    String strVal = objXMLNode.InnerText;
                                    m_strResellerImage = strVal;
                                    break;
                                }
                            case "addons_allow_notifications":
                                {
                                    String strVal = objXMLNode.InnerText;
                                    if (strVal.Length > 0)
                                    {
                                        // A case-insensitive "true", such as "True" from
                                        // bool.ToString(), sets the flag; empty or any other text
                                        // clears it.
                                        if (strVal.Equals("TRUE", StringComparison.CurrentCultureIgnoreCase))
                                        {
                                            m_bAllowNotifications = true;
                                        }
                                        else
                                        {
                                            m_bAllowNotifications = false;
                                        }
                                    }
                                    else
                                    {
                                        m_bAllowNotifications = false;
                                    }
                                    break;
                                }
                            case "account_name":
                                {
                                    String strVal = objXMLNode.InnerText;
                                    m_strAccountName = strVal;
                                    break;
                                }
                            case "NRReason":
                                {
                                    String strVal = objXMLNode.InnerText;
                                    if (!String.IsNullOrEmpty(strVal))
                                    {
                                        // Follows the same rule as reseller_id: empty keeps -1,
                                        // and non-numeric text throws and ends the parse.
                                        m_nReasonForNotRegistered = Convert.ToInt32(strVal);
                                    }
                                    break;
                                }
                            case "timeout":
                                {
                                    String strVal = objXMLNode.InnerText;
                                    if (strVal.Length > 0)
                                    {
                                        // Empty keeps the current value, which is 0 on a fresh
                                        // object.
                                        m_nTimeoutInMins = Convert.ToInt32(strVal);
                                    }
                                    break;
                                }
                            case "smimekey":
                                {
                                    // OuterXml passes the whole <smimekey> element, because SetXML
                                    // reads the children of its document element.
                                    String strVal = objXMLNode.OuterXml;

                                    if (strVal.Length > 0)
                                    {
                                        KSMimeKey sKey = new KSMimeKey();
                                        sKey.SetXML(strVal);
                                        // Appended like the old keys, so repeated loads into one
                                        // object accumulate entries.
                                        m_sMimeKeys.Add(sKey);
                                    }
                                    break;
                                }
                            case "service_endpoint":
                                {
                                    String strVal = objXMLNode.InnerText;
                                    if (strVal.Length > 0)
                                    {
                                        m_strServiceEndPoint = strVal;
                                    }
                                    break;
                                }
                            case "authenticate_while_sending":
                                {
                                    String strVal = objXMLNode.InnerText;
                                    if (strVal.Length > 0)
                                    {
                                        if (strVal.Equals("TRUE", StringComparison.CurrentCultureIgnoreCase))
                                        {
                                            m_bAuthenticateWhileSending = true;
                                        }
                                        else
                                        {
                                            m_bAuthenticateWhileSending = false;
                                        }
                                    }
                                    else
                                    {
                                        m_bAuthenticateWhileSending = false;
                                    }
                                    break;
                                }

                            case "key_type":
                                {
                                    String strVal = objXMLNode.InnerText;
                                    if (!String.IsNullOrEmpty(strVal))
                                    {
                                        m_nKeyType = Convert.ToInt32(strVal);
                                    }
                                    break;
                                }

                            case "total_space":
                                {
                                    if (!String.IsNullOrEmpty(objXMLNode.InnerText))
                                    {
                                        try
                                        {
                                            // Unlike the other numbers, a bad value here is caught
                                            // locally and parsing goes on with the next element.
                                            total_space = Convert.ToInt64(objXMLNode.InnerText);
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }
                                    break;
                                }

                            case "region":
                                {
                                    // Read as text, so a null region written as <region></region>
                                    // comes back as an empty string.
                                    region = objXMLNode.InnerText;
                                    break;
                                }
                            case "bucket":
                                {
                                    bucket = objXMLNode.InnerText;
                                    break;
                                }
                            case "awslid":
                                {
                                    awslid = objXMLNode.InnerText;
                                    break;
                                }
                            case "awsp":
                                {
                                    awsp = objXMLNode.InnerText;
                                    break;
                                }


                            case "store_email_to_gss_folder":
                                {
                                    store_email_to_gss_folder = objXMLNode.InnerText;
                                    break;
                                }

                            case "force_encryption":
                                {
                                    string tstrForceEncryption = objXMLNode.InnerText;
                                    if (string.IsNullOrEmpty(tstrForceEncryption))
                                    {
                                        forceEncryption = false;
                                    }
                                    else
                                    {
                                        if (tstrForceEncryption.Equals("TRUE", StringComparison.CurrentCultureIgnoreCase))
                                        {
                                            forceEncryption = true;
                                        }
                                        else
                                        {
                                            forceEncryption = false;
                                        }
                                    }
                                    break;
                                }

                            case "auto_update":
                                {
                                    string tstrAutoUpdate = objXMLNode.InnerText;

                                    autoUpdate = true;
                                    if (tstrAutoUpdate.Equals("false", StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        autoUpdate = false;
                                    }
                                    break;
                                }

                            case "html_body":
                                {
                                    string tstrEnc = objXMLNode.InnerText;

                                    string tstrDec = "";
                                    // tstrDec starts empty, so if Decrypt leaves it unchanged,
                                    // htmlBody becomes empty.
                                    SymmIOS.Decrypt(tstrEnc, Constants.IOSEXCHANGE, ref tstrDec);
                                    htmlBody = tstrDec; 
                                    break;
                                }

                            case "geofence_enabled":
                                {
                                    geofenceEnabled = false;
                                    // Compared ordinally without case here and in
                                    // sender_domain_policy, so the current culture plays no part
                                    // in these two flags.
                                    if (objXMLNode.InnerText.Equals("true", StringComparison.OrdinalIgnoreCase))
                                    {
                                        geofenceEnabled = true;
                                    }
                                    break;
                                }
                            case "geofence_email":
                                {
                                    string tstrData = objXMLNode.InnerText;
                                    geofencedEmail = tstrData;
                                    break;
                                }
                            case "geofenced_html":
                                {
                                    string tstrEnc = objXMLNode.InnerText;

                                    string tstrDec = "";
                                    SymmIOS.Decrypt(tstrEnc, Constants.IOSEXCHANGE, ref tstrDec);
                                    geofencedHtmlTemplate = tstrDec; 
                                    break;
                                }

                            case "ref":
                                {
                                    acceptance_reference = objXMLNode.InnerText;
                                    break;
                                }

                            case "gss_upload_mode":
                                {
                                    // Taken even when empty, which replaces the "cloud" default.
                                    gss_upload_mode = objXMLNode.InnerText;
                                    break;
                                }

                            case "sender_domain_policy":
                                {
                                    apply_sender_domain_policy = false;
                                    if (objXMLNode.InnerText.Equals("true", StringComparison.OrdinalIgnoreCase))
                                    {
                                        apply_sender_domain_policy = true;
                                    }
                                    break;
                                }
                            case "classification":
                                {
                                    String strVal = objXMLNode.InnerXml;
                                    break;
                                }

                            case "gss_ref":
                                {
                                    strPrivateGssKeyValueRef = objXMLNode.InnerText;
                                    break;
                                }

                            case "protect_attachments":
                                {
                                    string tstrTemp = objXMLNode.InnerText;
                                    protect_attachments = false;
                                    // Reset to false first, so anything other than a
                                    // case-insensitive "true" disables it; allow_valid_from and
                                    // allow_recall below follow the same rule.
                                    if (tstrTemp.Equals("true", StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        protect_attachments = true;
                                    }

                                    break;
                                }
                            case "allow_valid_from":
                                {
                                    string tstrTemp = objXMLNode.InnerText;
                                    allow_valid_from = false;
                                    if (tstrTemp.Equals("true", StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        allow_valid_from = true;
                                    }
                                    break;
                                }
                            case "sp_prompt":
                                {
                                    // InnerText returns the CDATA content, which undoes the
                                    // wrapping added in fnGetData.
                                    sp_prompt = objXMLNode.InnerText;
                                    break;
                                }
                            case "allow_recall":
                                {
                                    string tstrTemp = objXMLNode.InnerText;
                                    allow_recall = false;
                                    if (tstrTemp.Equals("true", StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        allow_recall = true;
                                    }
                                    break;
                                }
                            case "li":
                                {
                                    String strVal = objXMLNode.InnerXml;
                                    strLicensingInfo = strVal;
                                    break;
                                }
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                // Fields assigned before the exception keep their new values; nothing is rolled
                // back.
                bRetVal = false;
                KEventLogger.LogEventStatic("Exception in fnSetData, exception = " + exp.Message, KEventLogger.ERROR);
            }
            finally
            {
            }
            return bRetVal;
        }

        public void fnSetConfig(String strConfigXML)
        {
        }

        public String fnGetConfgiValue(String strKey)
        {
            String strRetVal = "";
            return strRetVal;
        }

    }

    /// <summary>
    /// One S/MIME entry with a serial number, subject and data; GetXML and SetXML form the round
    /// trip of its &lt;smimekey&gt; element inside KSecuredEmail's XML.
    /// </summary>
    public class KSMimeKey
    {
        private String m_strSerialNo;
        private String m_strSubject;
        private String m_strB64Data;

        public String SerialNo
        {
            get 
            {
                return m_strSerialNo;
            }
            set
            {
                m_strSerialNo = value;
            }
        }

        public String Subject
        {
            get
            {
                return m_strSubject;
            }
            set
            {
                m_strSubject = value;
            }
        }

        public String B64Data
        {
            get
            {
                return m_strB64Data;
            }
            set
            {
                m_strB64Data = value;
            }
        }

        public KSMimeKey()
        {
            m_strSerialNo = "";
            m_strSubject = "";
            m_strB64Data = "";

        }

        internal String GetXML()
        {

            // Only the subject is escaped, so "A & B" becomes "A &amp; B". Serial number and data
            // go in raw and must not hold markup characters, because SetXML reads all three with
            // InnerText.
            String strXML = @"<smimekey>" + @"<serialno>" + m_strSerialNo + @"</serialno>" +
          @"<subject>" + SecurityElement.Escape(m_strSubject) + @"</subject>" +
          @"<smimedata>" + m_strB64Data + @"</smimedata>" + @"</smimekey>";
            return strXML;
        }



        internal void SetXML(String strXML)
        {
            // Any parse error is swallowed: fields already read keep their values and the rest
            // stay as they were. The caller cannot tell a bad entry from a good one, and fnSetData
            // still adds the object.
            try
            {
                XmlDocument objXMLDOC = new XmlDocument();
                objXMLDOC.XmlResolver = null;
                objXMLDOC.LoadXml(strXML);
                XmlNodeList objXMLNODEList = objXMLDOC.DocumentElement.ChildNodes;
                if (objXMLNODEList != null)
                {
                    foreach (XmlNode objXMLNode in objXMLNODEList)
                    {
                        String strNodeName = objXMLNode.Name;
                        switch (strNodeName)
                        {
                            case "serialno":
                                {
                                    m_strSerialNo = objXMLNode.InnerText;
                                    break;
                                }

                            case "subject":
                                {
                                    m_strSubject = objXMLNode.InnerText;
                                    break;
                                }

                            case "smimedata":
                                {
                                    m_strB64Data = objXMLNode.InnerText;
                                    break;
                                }

                        }
                    }
                }
            }
            catch (Exception Excp)
            {                
            }
            finally
            {
            }
        }
    }
}
