using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using GXK;
using KSecure;

namespace EvreLor
{
    /// <summary>
    /// Holds configuration read once from app settings plus identity and endpoint state that
    /// accumulates across calls. The constructor never assigns m_objEventLogger, so the caller must
    /// set it before calling any method, because every method logs through it without a null check.
    /// </summary>
    class IdentityManager
    {
        /// <summary>
        /// Local public-key store: fnSeperateRecipients queries it, and fnUpdatePublicKeys deletes,
        /// updates or adds entries in it, always under the application base path.
        /// </summary>
        private KSecure.Asymm m_objCrypt = new KSecure.Asymm();
        private KEventLogger m_CommEventLogger;
        /// <summary>
        /// Maps a service-point URL to a comma-separated list of login ids. fnLoadEndPoints creates
        /// it on first use with a case-insensitive comparer and stores keys and ids lower-cased. It
        /// stays null until then and is only added to, never cleared, so entries from earlier
        /// lookups are still present on later calls.
        /// </summary>
        public Dictionary<string, string> m_arrEmailToURL;
        /// <summary>
        /// Main identity list. Every insert first removes an existing entry with the same EmailId
        /// (ignoring case) and then appends, so each address appears at most once.
        /// fnSaveSecuredEmailToFile writes the whole list, unregistered markers included, to the
        /// cache.
        /// </summary>
        public List<KSecuredEmail> lstIdentities;
        /// <summary>
        /// Filled only by fnLoadIdentitiesUsingServiceAccount, using the same remove-then-add rule
        /// per address. Init does not recreate this list, so its entries survive a call to Init.
        /// </summary>
        public List<KSecuredEmail> lstIdentitiesforIncoming;
        /// <summary>
        /// Not assigned anywhere in this class; a caller must supply it before use.
        /// </summary>
        public KEventLogger m_objEventLogger;
        /// <summary>
        /// Default service endpoint: the service_url app setting, or Constants.WEB_SERVICE_URL when
        /// that setting is missing or empty. It is also the fallback wherever no per-address
        /// service point is known.
        /// </summary>
        public string m_strGWPWebServiceURL;
        /// <summary>
        /// Proxy settings are copied as read, including null when the key is absent, into every
        /// communications object this class creates.
        /// </summary>
        public string m_strProxyURL = "";
        /// <summary>
        /// Stays true unless the tls12 setting is present and parses as a boolean.
        /// </summary>
        public bool m_bUsetTLS12 = true;
        public string m_strProxyBypassList = "";
        public string strRefreshList;
        /// <summary>
        /// Application base path plus the LOGS folder, ending with a backslash, so the
        /// communications layer can append a file name directly.
        /// </summary>
        public string m_strLogPath;
        public bool bIsIncoming;

        /// <summary>
        /// Everything sits inside one try, so an exception part way through leaves the later fields
        /// at their defaults. The two identity lists are created last, so any earlier failure
        /// leaves them null.
        /// </summary>
        public IdentityManager()
        {
            try
            {
                // AppSettings returns null for a missing key, and IsNullOrEmpty treats a missing
                // key and an empty value the same way.
                m_strGWPWebServiceURL = System.Configuration.ConfigurationManager.AppSettings["service_url"];
                if(string.IsNullOrEmpty(m_strGWPWebServiceURL))
                {
                    m_strGWPWebServiceURL = Constants.WEB_SERVICE_URL;
                }

                m_strProxyURL = System.Configuration.ConfigurationManager.AppSettings["proxy"];
                m_strProxyBypassList = System.Configuration.ConfigurationManager.AppSettings["proxy_bypasslist"];
                // Convert.ToBoolean accepts only true or false in any letter case. Any other text,
                // such as "yes", throws FormatException, the inner catch swallows it, and the flag
                // keeps its default of true.
                string strLocalTls12 = System.Configuration.ConfigurationManager.AppSettings["tls12"];
                try
                {
                    if (!string.IsNullOrEmpty(strLocalTls12))
                    {
                        m_bUsetTLS12 = System.Convert.ToBoolean(strLocalTls12);
                    }
                }
                catch (Exception ex)
                {
                }
                // For example, a base path C:\App gives C:\App\ followed by the LOGS folder and a
                // trailing backslash.
                m_strLogPath = Utility.fnGetAppBasePath() + "\\" + Constants.LOGS + "\\";
                // Runs before the path is handed to any communications object as its LogPath.
                Utility.fnCheckDirectory(m_strLogPath);
                lstIdentities = new List<KSecuredEmail>();
                lstIdentitiesforIncoming = new List<KSecuredEmail>();
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Repeats the constructor's settings read and replaces lstIdentities with an empty list.
        /// It leaves m_arrEmailToURL and lstIdentitiesforIncoming as they were.
        /// </summary>
        public void Init()
        {
            try
            {
                m_strGWPWebServiceURL = System.Configuration.ConfigurationManager.AppSettings["service_url"];
                if (string.IsNullOrEmpty(m_strGWPWebServiceURL))
                {
                    m_strGWPWebServiceURL = Constants.WEB_SERVICE_URL;
                }

                m_strProxyURL = System.Configuration.ConfigurationManager.AppSettings["proxy"];
                m_strProxyBypassList = System.Configuration.ConfigurationManager.AppSettings["proxy_bypasslist"];
                string strLocalTls12 = System.Configuration.ConfigurationManager.AppSettings["tls12"];
                try
                {
                    if (!string.IsNullOrEmpty(strLocalTls12))
                    {
                        m_bUsetTLS12 = System.Convert.ToBoolean(strLocalTls12);
                    }
                }
                catch (Exception ex)
                {
                }
                m_strLogPath = Utility.fnGetAppBasePath() + "\\" + Constants.LOGS + "\\";
                Utility.fnCheckDirectory(m_strLogPath);
                // Because the list is now empty, the next full fnLoadSecuredEmails rebuilds it
                // from the cache file and the server.
                lstIdentities = new List<KSecuredEmail>();
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Works in two modes. With an empty sender it clears lstIdentities, reloads the cache and
        /// re-queries every cached address. With a sender (one address or a semicolon list) it
        /// queries only that list and merges the replies into the existing identities. Either way
        /// it ends by refreshing recipient public keys and rewriting the cache. A null argument
        /// throws on .Length, and the outer catch logs it without saving.
        /// </summary>
        public void fnLoadSecuredEmails(string strSenderEmail = "", string strAccount = "")
        {
            XmlDocument objXmlDoc = null;
            try
            {
                // Comma-separated list of addresses to query. It is built with a trailing comma,
                // which is removed before use.
                string strQuatefenEmails = "";

                if (strSenderEmail.Length == 0)
                {
                    // Clearing first means the cache file alone defines the starting list, and
                    // server replies then replace entries address by address.
                    lstIdentities.Clear();
                    m_objEventLogger.fnLog("Trying to get secure e-mail settings from local cache", KEventLogger.INFORMATION, false, null);
                    // A missing cache file counts as success with no entries. If reading or
                    // decrypting fails, the list stays as loaded so far, the address list stays
                    // empty, and the empty-list check below skips the server round trip.
                    bool bResult = fnLoadSecuredEmailFromFile();
                    if (!bResult)
                    {
                        m_objEventLogger.fnLog("Could not get the list of secured email id's from local cache, getting from server", KEventLogger.INFORMATION, true, null);
                    }
                    else
                    {
                        foreach (KSecuredEmail objSecuredEmail in lstIdentities)
                        {
                            // Both sides are wrapped in commas so that only whole addresses match.
                            // With the list "a@x,b@x,", the check for "c@x" looks for ",c@x," in
                            // ",a@x,b@x," and, finding none, appends "c@x,". The match is
                            // case-sensitive, so "A@x" and "a@x" would both be kept.
                            if (("," + strQuatefenEmails).IndexOf("," + objSecuredEmail.EmailId + ",") < 0)
                            {
                                strQuatefenEmails = strQuatefenEmails + objSecuredEmail.EmailId + ",";
                            }

                        }
                    }
                }
                else
                {
                    // A caller-supplied list may use semicolons; the next lines make it
                    // comma-separated.
                    strQuatefenEmails = strSenderEmail;
                }
                // For example, "a@x;b@x;" becomes "a@x,b@x," and then "a@x,b@x" once the trailing
                // comma is trimmed.
                strQuatefenEmails = strQuatefenEmails.Replace(";", ",");
                strQuatefenEmails = strQuatefenEmails.TrimEnd(new char[] { ',' }); // To remove trailing comma if exists

                // An empty list means there is nothing to refresh. No request is sent and the
                // cache file is not rewritten.
                if (!string.IsNullOrEmpty(strQuatefenEmails))
                {
                    // The return value is ignored. If the lookup fails, m_arrEmailToURL may hold
                    // nothing, or only entries left from earlier calls.
                    fnLoadEndPoints(strQuatefenEmails);
                    // Only when no service point is known at all are all the addresses sent to the
                    // default endpoint as a single group.
                    if(m_arrEmailToURL.Count == 0)
                    {
                        m_arrEmailToURL.Add(m_strGWPWebServiceURL, strQuatefenEmails);
                    }

                    // One GET_LOGIN_DETAILS request per service point. Because the map
                    // accumulates, service points found by earlier calls are visited too; in
                    // sender mode the filter below skips those that do not list the sender.
                    foreach (KeyValuePair<string, string> entry in m_arrEmailToURL)
                    {
                        // A new communications object per service point keeps each request's
                        // endpoint independent.
                        CommunicationLayer_GWPAuth.KCommunicationsLayer objComm = new CommunicationLayer_GWPAuth.KCommunicationsLayer();
                        // An empty key comes from a service_point reply without an sp element. It
                        // leaves the communications object on its own default URL.
                        if(entry.Key.Length > 0)
                        {
                            objComm.GWPWebServiceURL = entry.Key;                            
                        }
                        // In sender mode the match is a case-insensitive substring test on the
                        // service point's comma list, so only service points whose list contains
                        // the sender's text are queried.
                        if (string.IsNullOrEmpty(strSenderEmail) || entry.Value.ToLower().Contains(strSenderEmail.ToLower()))
                        {
                            objComm.ProxyUrl = m_strProxyURL;
                            objComm.ProxyBypassList = m_strProxyBypassList;
                            objComm.UseTLS12 = m_bUsetTLS12;
                            objComm.LogPath = m_strLogPath;

                            KParameterXmlGenerator objXml = new KParameterXmlGenerator();

                            // In sender mode the whole normalized request list is sent, not just
                            // this service point's addresses. In full mode each service point
                            // receives only its own addresses.
                            if (!string.IsNullOrEmpty(strSenderEmail))
                            {
                                objXml.fnAddParameter("emails", strQuatefenEmails);
                                m_objEventLogger.fnLog("Trying to get secure e-mail settings from server, accounts:" + strQuatefenEmails + " service point " + objComm.GWPWebServiceURL, KEventLogger.INFORMATION, false, null);
                            }
                            else
                            {
                                objXml.fnAddParameter("emails", entry.Value);
                                m_objEventLogger.fnLog("Trying to get secure e-mail settings from server, accounts:" + entry.Value + " service point " + objComm.GWPWebServiceURL, KEventLogger.INFORMATION, false, null);
                            }
                            // Wraps the emails parameter in a parameters root element, the shape
                            // GET_LOGIN_DETAILS is called with here.
                            string strActualRequest = objXml.fnGetXml("parameters");

                            m_objEventLogger.fnLog("Trying to get secure e-mail settings from server, accounts:" + strQuatefenEmails + " service point " + objComm.GWPWebServiceURL, KEventLogger.INFORMATION, false, null);

                            // Synchronous, so the whole refresh blocks until each service point
                            // answers or the call fails.
                            CommunicationLayer_GWPAuth.KCommEventArgs objCommArgs = objComm.fnExecuteCommand_Sync_GWP("CONFIG", "GET_LOGIN_DETAILS", strActualRequest);
                            if (objCommArgs.m_bResult)
                            {
                                string strResultXML = objCommArgs.m_strResultData;
                                bool bReceivedIdentities = false;

                                objXmlDoc = new XmlDocument();
                                // A malformed reply throws XmlException, which the outer catch
                                // handles. That skips the remaining service points, the public-key
                                // refresh and the cache save.
                                objXmlDoc.LoadXml(strResultXML);
                                // The leading // finds login elements at any depth in the reply.
                                XmlNodeList loginNodeList = objXmlDoc.SelectNodes("//login");
                                if (loginNodeList != null)
                                {
                                    for (int i = 0; i < loginNodeList.Count; i++)
                                    {
                                        XmlNode loginNode = loginNodeList[i];
                                        if (loginNode != null)
                                        {
                                            // A login's id becomes the Username of every email
                                            // entry listed under it.
                                            XmlNode loginidNode = loginNode.SelectSingleNode("id");
                                            String strLoginid = "";
                                            if (loginidNode != null)
                                            {
                                                strLoginid = loginidNode.InnerText;

                                            }
                                            XmlNode passwordNode = loginNode.SelectSingleNode("password");

                                            // Each email under emaillist becomes its own identity,
                                            // and all of them share the login id read above.
                                            XmlNodeList emaillistnode = loginNode.SelectNodes("emaillist/email");
                                            if (emaillistnode != null)
                                            {
                                                foreach (XmlNode accNode in emaillistnode)
                                                {
                                                    XmlNode mailidNode = accNode.SelectSingleNode("id");
                                                    String strEmailid = "";
                                                    if (mailidNode != null)
                                                    {
                                                        strEmailid = mailidNode.InnerText;
                                                    }

                                                    // Defaults used when the key element or one of its
                                                    // children is absent: reseller id 1, notifications
                                                    // off, and key type -1.
                                                    string strKeys = "";
                                                    String strStatus = "";
                                                    String strKeyMode = "";
                                                    string strValidFrom = "";
                                                    string strValidTo = "";
                                                    string strCreatedOn = "";
                                                    int nResellerId = 1;
                                                    string strImageValue = "";
                                                    String allowNotifications = "false";
                                                    // -1 means no key_type was parsed; the identity then
                                                    // keeps its own default KeyType (see where the
                                                    // identity is filled).
                                                    int nKeyType = -1;

                                                    // key details
                                                    XmlNode keyNode = accNode.SelectSingleNode("key");
                                                    if (keyNode != null)
                                                    {
                                                        XmlNode decryptnode = keyNode.SelectSingleNode("decryptionkey");
                                                        if (decryptnode != null)
                                                        {
                                                            // InnerXml keeps any child markup, so a key carried
                                                            // as nested XML is stored verbatim; InnerText would
                                                            // drop the tags.
                                                            strKeys = decryptnode.InnerXml;
                                                        }
                                                        XmlNode statusnode = keyNode.SelectSingleNode("status");
                                                        if (statusnode != null)
                                                        {
                                                            strStatus = statusnode.InnerText;
                                                        }
                                                        XmlNode modenode = keyNode.SelectSingleNode("mode");
                                                        if (modenode != null)
                                                        {
                                                            strKeyMode = modenode.InnerText;
                                                        }
                                                        XmlNode keyTypeNode = keyNode.SelectSingleNode("key_type");
                                                        if (keyTypeNode != null)
                                                        {
                                                            try
                                                            {
                                                                // A non-numeric key_type is swallowed and the value
                                                                // stays -1.
                                                                nKeyType = System.Convert.ToInt32(keyTypeNode.InnerText);
                                                            }
                                                            catch (Exception ex)
                                                            {

                                                            }
                                                        }
                                                        XmlNode validFromNode = keyNode.SelectSingleNode("validfrom");
                                                        if (validFromNode != null)
                                                        {
                                                            strValidFrom = validFromNode.InnerText;
                                                        }
                                                        XmlNode validTONode = keyNode.SelectSingleNode("validto");
                                                        if (validTONode != null)
                                                        {
                                                            strValidTo = validTONode.InnerText;
                                                        }
                                                        XmlNode modifiedNode = keyNode.SelectSingleNode("modified");
                                                        if (modifiedNode != null)
                                                        {
                                                            strCreatedOn = modifiedNode.InnerText;
                                                        }
                                                        XmlNode resellerNode = keyNode.SelectSingleNode("reseller_id");
                                                        if (resellerNode != null && resellerNode.InnerText.Length > 0)
                                                        {
                                                            // An empty reseller_id keeps 1. Non-numeric text
                                                            // throws, and the outer catch abandons this reply
                                                            // and everything after it in the method.
                                                            nResellerId = Convert.ToInt32(resellerNode.InnerText);
                                                        }
                                                        XmlNode imageNode = keyNode.SelectSingleNode("reseller_addin_logo");
                                                        if (imageNode != null)
                                                        {
                                                            strImageValue = imageNode.InnerText;
                                                        }
                                                        XmlNode allowNotificationsNode = keyNode.SelectSingleNode("addons_allow_notifications");
                                                        if (allowNotificationsNode != null)
                                                        {
                                                            allowNotifications = allowNotificationsNode.InnerText;
                                                        }
                                                        
                                                    }

                                                    /********************************** New configuration starts *****************************/
                                                    int nTimeout = 0;
                                                    // Defaults for the per-address config element below.
                                                    // Auto update and the send confirmation start on and
                                                    // change only on an explicit "false"; every other
                                                    // flag starts off and changes only on "true".
                                                    bool bAuthenticateWhileSending = false;
                                                    string strStoreIntoArchiveFolder = "";
                                                    bool bAutoUpdate = true;
                                                    bool bForceEncrypt = false;
                                                    bool bShowSendSecureConfirmDialog = true;
                                                    string strHTMLBody = "";
                                                    bool bGeofencingEnabled = false;
                                                    bool bSenderDomainPolicy = false;
                                                    string strPolicy = "";
                                                    string strGeofencedHTMLTemplate = "";
                                                    string strGeoFencedEmail = "";
                                                    bool bProtectAttachments = false;
                                                    bool bAllowValidFrom = false;
                                                    string strHTMLSPPromptTemplate = "";
                                                    bool bAllowRecall = false;
                                                    string strRegistrationModel = "";
                                                    string strClassificationModel = "";

                                                    // Everything from here to the cloud details is read
                                                    // from this one element. When it is missing, the
                                                    // defaults above go into the identity unchanged.
                                                    XmlNode advancedSecurity = accNode.SelectSingleNode("quatefen_config");
                                                    if (advancedSecurity != null)
                                                    {
                                                        
                                                        // The lm and lmc values are kept as received and,
                                                        // when lm is non-empty, passed to
                                                        // setConfigurationsFromLicensingModel after the
                                                        // identity is built, where they can override many of
                                                        // the flags parsed below.
                                                        XmlNode lmnode = advancedSecurity.SelectSingleNode("lm");
                                                        if (lmnode != null)
                                                        {
                                                            strRegistrationModel = lmnode.InnerText;
                                                        }

                                                        XmlNode lmcnode = advancedSecurity.SelectSingleNode("lmc");
                                                        if (lmcnode != null)
                                                        {
                                                            strClassificationModel = lmcnode.InnerText;
                                                        }

                                                        string strAdvSecOuterXML = advancedSecurity.OuterXml;

                                                        XmlNode timeoutNode = advancedSecurity.SelectSingleNode("login_timeout_on_clients_in_mins");
                                                        if (timeoutNode != null)
                                                        {
                                                            string strTimeout = timeoutNode.InnerText;
                                                            if (!string.IsNullOrEmpty(strTimeout))
                                                            {
                                                                // Timeout in minutes. A non-numeric value throws
                                                                // into the outer catch and abandons the rest of the
                                                                // reply.
                                                                nTimeout = System.Convert.ToInt32(strTimeout);
                                                            }
                                                        }

                                                        // auth while sending
                                                        XmlNode authwhilesendingnode = advancedSecurity.SelectSingleNode("authenticate_while_sending");
                                                        if (authwhilesendingnode != null)
                                                        {
                                                            string strAuthWhileSending = authwhilesendingnode.InnerText;
                                                            if (!string.IsNullOrEmpty(strAuthWhileSending))
                                                            {
                                                                // "TRUE" in any case sets the flag, any other
                                                                // non-empty text clears it, and an empty element
                                                                // keeps the default false.
                                                                if (strAuthWhileSending.Equals("TRUE", StringComparison.CurrentCultureIgnoreCase))
                                                                {
                                                                    bAuthenticateWhileSending = true;
                                                                }
                                                                else
                                                                {
                                                                    bAuthenticateWhileSending = false;
                                                                }
                                                            }
                                                        }

                                                        XmlNode storemailgssnode = advancedSecurity.SelectSingleNode("store_email_to_gss_folder");
                                                        if (storemailgssnode != null)
                                                        {
                                                            strStoreIntoArchiveFolder = storemailgssnode.InnerText;
                                                        }

                                                        XmlNode autoUpdatenode = advancedSecurity.SelectSingleNode("allow_auto_update_on_windows");
                                                        if (autoUpdatenode != null)
                                                        {
                                                            string strAutoUpdate = autoUpdatenode.InnerText;
                                                            if (!string.IsNullOrEmpty(strAutoUpdate))
                                                            {
                                                                // Opt-out: only "false" in any case disables auto
                                                                // update, so text such as "no" leaves it on.
                                                                if (strAutoUpdate.Equals("false", StringComparison.CurrentCultureIgnoreCase))
                                                                {
                                                                    bAutoUpdate = false;
                                                                }
                                                            }
                                                        }

                                                        XmlNode forceEncryptNode = advancedSecurity.SelectSingleNode("force_encryption_in_outlook");
                                                        if (forceEncryptNode != null)
                                                        {
                                                            string strForceEncryptData = forceEncryptNode.InnerText;
                                                            if (!string.IsNullOrEmpty(strForceEncryptData))
                                                            {
                                                                // Opt-in: only "true" in any case turns forced
                                                                // encryption on.
                                                                if (strForceEncryptData.Equals("true", StringComparison.CurrentCultureIgnoreCase))
                                                                {
                                                                    bForceEncrypt = true;
                                                                }
                                                            }
                                                        }
                                                        XmlNode sendSecureConfirmNode = advancedSecurity.SelectSingleNode("show_send_secure_confirmation");
                                                        if (sendSecureConfirmNode != null)
                                                        {
                                                            string strSendSecureConfirmData = sendSecureConfirmNode.InnerText;
                                                            if (!string.IsNullOrEmpty(strSendSecureConfirmData))
                                                            {
                                                                // Opt-out like auto update: only "false" hides the
                                                                // confirmation dialog.
                                                                if (strSendSecureConfirmData.Equals("false", StringComparison.CurrentCultureIgnoreCase))
                                                                {
                                                                    bShowSendSecureConfirmDialog = false;
                                                                }
                                                            }
                                                        }

                                                        XmlNode templateNode = advancedSecurity.SelectSingleNode("templates");
                                                        if (templateNode != null)
                                                        {
                                                            // A leading // searches from the document root, so
                                                            // this returns the first html element anywhere in
                                                            // the reply, not only under this templates node. The
                                                            // text is decrypted with SymmIOS before it is stored
                                                            // as the HTML body.
                                                            XmlNode htmlNode = templateNode.SelectSingleNode("//html");
                                                            if (htmlNode != null)
                                                            {
                                                                SymmIOS.Decrypt(htmlNode.InnerText, KSecure.Constants.IOSEXCHANGE, ref strHTMLBody);
                                                            }
                                                        }

                                                        XmlNode geoFencingEnabledNode = advancedSecurity.SelectSingleNode("geofencing_enabled");
                                                        if (geoFencingEnabledNode != null)
                                                        {
                                                            // OrdinalIgnoreCase and the CurrentCultureIgnoreCase
                                                            // used elsewhere give the same result for the ASCII
                                                            // word true.
                                                            if (geoFencingEnabledNode.InnerText.Equals("true", StringComparison.OrdinalIgnoreCase))
                                                            {
                                                                bGeofencingEnabled = true;
                                                            }
                                                        }

                                                        XmlNode geofencingDetailsNode = advancedSecurity.SelectSingleNode("geofencing_details");
                                                        if(geofencingDetailsNode != null)
                                                        {
                                                            // Same root-level search as the html template. The
                                                            // decrypted result becomes the geofenced HTML
                                                            // template.
                                                            XmlNode htmlNode = geofencingDetailsNode.SelectSingleNode("//geofencing_html_template");
                                                            if(htmlNode != null)
                                                            {
                                                                SymmIOS.Decrypt(htmlNode.InnerText, KSecure.Constants.IOSEXCHANGE, ref strGeofencedHTMLTemplate);
                                                            }
                                                        }

                                                        XmlNode senderDomainPolicy = advancedSecurity.SelectSingleNode("sender_domain_policy");
                                                        if(senderDomainPolicy != null)
                                                        {
                                                            string strSenderDomainPolicyValue = senderDomainPolicy.InnerText;
                                                            if (!string.IsNullOrEmpty(strSenderDomainPolicyValue))
                                                            {
                                                                // Same rule as the authenticate flag: "TRUE" in any
                                                                // case sets it and any other non-empty text clears
                                                                // it.
                                                                if (strSenderDomainPolicyValue.Equals("TRUE", StringComparison.CurrentCultureIgnoreCase))
                                                                {
                                                                    bSenderDomainPolicy = true;
                                                                }
                                                                else
                                                                {
                                                                    bSenderDomainPolicy = false;
                                                                }
                                                            }
                                                        }

                                                        XmlNode policyNode = advancedSecurity.SelectSingleNode("policy");
                                                        if(policyNode != null)
                                                        {
                                                            // The policy text is base64 of UTF-8. Malformed
                                                            // base64 throws FormatException into the outer
                                                            // catch, which abandons the rest of this reply.
                                                            strPolicy = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(policyNode.InnerText));
                                                        }

                                                        XmlNode protectAttachmentsNode = advancedSecurity.SelectSingleNode("outlook_only_enable_attachment_review");
                                                        if (protectAttachmentsNode != null)
                                                        {
                                                            if (protectAttachmentsNode.InnerText.Equals("true", StringComparison.OrdinalIgnoreCase))
                                                            {
                                                                bProtectAttachments = true;
                                                            }
                                                        }

                                                        XmlNode allowValidFromNode = advancedSecurity.SelectSingleNode("outlook_only_enable_valid_from");
                                                        if(allowValidFromNode != null)
                                                        {
                                                            if (allowValidFromNode.InnerText.Equals("true", StringComparison.OrdinalIgnoreCase))
                                                            {
                                                                bAllowValidFrom = true;
                                                            }
                                                        }

                                                        XmlNode spPromptNode = advancedSecurity.SelectSingleNode("secondary_password_message");
                                                        if(spPromptNode != null)
                                                        {
                                                            // Stored as raw text, unlike the two HTML templates,
                                                            // which are decrypted.
                                                            strHTMLSPPromptTemplate = spPromptNode.InnerText;
                                                        }

                                                        XmlNode allowRecallNode = advancedSecurity.SelectSingleNode("allow_revoke_capability");
                                                        if(allowRecallNode != null)
                                                        {
                                                            if (allowRecallNode.InnerText.Equals("true", StringComparison.OrdinalIgnoreCase))
                                                            {
                                                                bAllowRecall = true;
                                                            }
                                                        }
                                                    }

                                                    // Cloud details sit inside the same config element.
                                                    // Each value below keeps its literal default when
                                                    // its child element or the whole block is absent.
                                                    XmlNode cloudDetailsNode = accNode.SelectSingleNode("quatefen_config/clouddetails");
                                                    string strCloudSpace = "5", strRegion = "EUWest1", strBucket = "quatefeneu", strAwslid = "",
                                                        strAwsp = "", strMode = "cloud", strgsskeyref = "";
                                                    if(cloudDetailsNode != null)
                                                    {
                                                        if (cloudDetailsNode.SelectSingleNode("total_space") != null)
                                                        {
                                                            strCloudSpace = cloudDetailsNode.SelectSingleNode("total_space").InnerText;
                                                        }
                                                        if (cloudDetailsNode.SelectSingleNode("region") != null)
                                                        {
                                                            strRegion = cloudDetailsNode.SelectSingleNode("region").InnerText;
                                                        }
                                                        if (cloudDetailsNode.SelectSingleNode("bucket") != null)
                                                        {
                                                            strBucket = cloudDetailsNode.SelectSingleNode("bucket").InnerText;
                                                        }
                                                        if (cloudDetailsNode.SelectSingleNode("awslid") != null)
                                                        {
                                                            strAwslid = cloudDetailsNode.SelectSingleNode("awslid").InnerText;
                                                        }
                                                        if (cloudDetailsNode.SelectSingleNode("awsp") != null)
                                                        {
                                                            strAwsp = cloudDetailsNode.SelectSingleNode("awsp").InnerText;
                                                        }
                                                        if (cloudDetailsNode.SelectSingleNode("mode") != null)
                                                        {
                                                            strMode = cloudDetailsNode.SelectSingleNode("mode").InnerText;
                                                        }

                                                        XmlNode gsskeyrefNode = cloudDetailsNode.SelectSingleNode("privategsskeyvalueref");
                                                        if (gsskeyrefNode != null)
                                                        {
                                                            strgsskeyref = gsskeyrefNode.InnerText;
                                                        }
                                                    }



                                                    // Email entries without an id element are dropped
                                                    // without a log entry.
                                                    if (strEmailid.Length > 0)
                                                    {
                                                        // Each field is copied from the locals gathered
                                                        // above, and the service point it came from is kept
                                                        // as ServiceEndPoint.
                                                        KSecuredEmail objSecuredEmail = new KSecuredEmail();
                                                        objSecuredEmail.EmailId = strEmailid;
                                                        objSecuredEmail.Keys = strKeys;
                                                        objSecuredEmail.Username = strLoginid;
                                                        objSecuredEmail.Status = strStatus;
                                                        objSecuredEmail.Mode = strKeyMode;
                                                        objSecuredEmail.ValidFrom = strValidFrom;
                                                        objSecuredEmail.ValidTo = strValidTo;
                                                        objSecuredEmail.CreatedOn = strCreatedOn;
                                                        objSecuredEmail.ResellerId = nResellerId;
                                                        objSecuredEmail.ResellerImage = strImageValue;
                                                        objSecuredEmail.ServiceEndPoint = entry.Key;
                                                        objSecuredEmail.TimeoutInMins = nTimeout;
                                                        objSecuredEmail.store_email_to_gss_folder = strStoreIntoArchiveFolder;
                                                        objSecuredEmail.awslid = strAwslid;
                                                        objSecuredEmail.awsp = strAwsp;
                                                        objSecuredEmail.bucket = strBucket;
                                                        objSecuredEmail.region = strRegion;
                                                        objSecuredEmail.gss_upload_mode = strMode;
                                                        objSecuredEmail.autoUpdate = bAutoUpdate;
                                                        objSecuredEmail.htmlBody = strHTMLBody;
                                                        objSecuredEmail.ShowSecureConfirmDialog = bShowSendSecureConfirmDialog;
                                                        objSecuredEmail.forceEncryption = bForceEncrypt;
                                                        objSecuredEmail.geofencedEmail = strGeoFencedEmail;
                                                        objSecuredEmail.geofenceEnabled = bGeofencingEnabled;
                                                        objSecuredEmail.geofencedHtmlTemplate = strGeofencedHTMLTemplate;
                                                        objSecuredEmail.strPrivateGssKeyValueRef = strgsskeyref;
                                                        objSecuredEmail.apply_sender_domain_policy = bSenderDomainPolicy;
                                                        objSecuredEmail.protect_attachments = bProtectAttachments;
                                                        objSecuredEmail.sp_prompt = strHTMLSPPromptTemplate;
                                                        objSecuredEmail.allow_recall = bAllowRecall;
                                                        objSecuredEmail.allow_valid_from = bAllowValidFrom;
                                                        if (!string.IsNullOrEmpty(strCloudSpace))
                                                        {
                                                            try
                                                            {
                                                                // Parsed as Int64. Text that fails to parse is
                                                                // swallowed and the identity keeps its own default;
                                                                // with no clouddetails the literal "5" gives 5.
                                                                objSecuredEmail.total_space = System.Convert.ToInt64(strCloudSpace);
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                            }
                                                        }
                                                        // Assigned only when key_type parsed, so an absent
                                                        // or bad value never writes -1 into the identity.
                                                        if(nKeyType != -1)
                                                        {
                                                            objSecuredEmail.KeyType = nKeyType;
                                                        }
                                                        objSecuredEmail.AuthenticateWhileSending = bAuthenticateWhileSending;
                                                        // Only "True" in any case enables notifications; the
                                                        // local default "false" leaves them off.
                                                        objSecuredEmail.AllowNotifications = (allowNotifications.Equals("True", StringComparison.CurrentCultureIgnoreCase)) ? true : false;

                                                        /******************** New Configuration ends **********************/
                                                        if (!bReceivedIdentities)
                                                        {
                                                            bReceivedIdentities = true;
                                                        }

                                                        // Each old_key's decryptionkey is kept as InnerXml,
                                                        // the same way as the current key, and added through
                                                        // fnAddOldKey.
                                                        XmlNodeList oldKeyNode = accNode.SelectNodes("old_key");
                                                        if (oldKeyNode != null)
                                                        {
                                                            foreach (XmlNode oldKey in oldKeyNode)
                                                            {
                                                                XmlNode oldkeynode = oldKey.SelectSingleNode("decryptionkey");
                                                                if (oldkeynode != null)
                                                                {
                                                                    string strOldKey = oldkeynode.InnerXml;
                                                                    objSecuredEmail.fnAddOldKey(strOldKey);
                                                                }
                                                            }
                                                        }

                                                        // A smimekey is kept only when both its serial and
                                                        // its data are non-empty; the subject is optional.
                                                        XmlNodeList smimeKeyListNode = accNode.SelectNodes("smimekeys/smimekey");
                                                        if (smimeKeyListNode != null)
                                                        {
                                                            for (int j = 0; j < smimeKeyListNode.Count; j++)
                                                            {
                                                                XmlNode smimeKeyNode = smimeKeyListNode[j];
                                                                XmlNode serialNode = smimeKeyNode.SelectSingleNode("serial");
                                                                XmlNode subjectNode = smimeKeyNode.SelectSingleNode("subject");

                                                                XmlNode smimeKeyData = smimeKeyNode.SelectSingleNode("smimekeydata");

                                                                KSMimeKey objSMimeKey = new KSMimeKey();
                                                                if (serialNode != null)
                                                                {
                                                                    objSMimeKey.SerialNo = serialNode.InnerText;
                                                                }
                                                                if (subjectNode != null)
                                                                {
                                                                    objSMimeKey.Subject = subjectNode.InnerText;
                                                                }
                                                                if (smimeKeyData != null)
                                                                {
                                                                    objSMimeKey.B64Data = smimeKeyData.InnerText;
                                                                }
                                                                if (!string.IsNullOrEmpty(objSMimeKey.SerialNo) && !string.IsNullOrEmpty(objSMimeKey.B64Data))
                                                                {
                                                                    objSecuredEmail.SMIMEKeys.Add(objSMimeKey);
                                                                }
                                                            }
                                                        }

                                                        // Called after all XML-derived fields are set, so
                                                        // the licensing model's values take precedence over
                                                        // them.
                                                        if(!string.IsNullOrEmpty(strRegistrationModel))
                                                        {
                                                            setConfigurationsFromLicensingModel(objSecuredEmail, strRegistrationModel, strClassificationModel);

                                                        }

                                                        // A revoked entry's address ends with ".revoked."
                                                        // and a number. Its key is attached to the base
                                                        // identity as an old key and the entry itself is
                                                        // never added to the list.
                                                        if (strEmailid.ToLower().Contains(".revoked."))
                                                        {
                                                            string strBaseEmail = strEmailid.Substring(0, strEmailid.LastIndexOf(".revoked"));
                                                            string strRevokedPostFix = strEmailid.Substring(strEmailid.LastIndexOf(".") + 1);
                                                            int nTag = 0;
                                                            bool tryResult = false;
                                                            try
                                                            {
                                                                tryResult = int.TryParse(strRevokedPostFix, out nTag);
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                tryResult = false;
                                                            }

                                                            if (tryResult)
                                                            {
                                                                string strOldKey = strKeys;
                                                                // The lookup sees lstIdentities as it stands at this
                                                                // point. The base identity must already be cached or
                                                                // appear earlier in this reply; otherwise the
                                                                // revoked key and its S/MIME keys are not attached
                                                                // anywhere.
                                                                KSecuredEmail objIdentity = lstIdentities.Find(x => x.EmailId.Equals(strBaseEmail, StringComparison.OrdinalIgnoreCase));
                                                                if (objIdentity != null)
                                                                {
                                                                    objIdentity.fnAddOldKey(strOldKey);
                                                                    if (objSecuredEmail.SMIMEKeys != null && objSecuredEmail.SMIMEKeys.Count > 0)
                                                                    {
                                                                        for (int si = 0; si < objSecuredEmail.SMIMEKeys.Count; si++)
                                                                        {
                                                                            objIdentity.SMIMEKeys.Add(objSecuredEmail.SMIMEKeys[si]);
                                                                        }

                                                                    }
                                                                }
                                                            }

                                                        }
                                                        else
                                                        {
                                                            // Removes the first entry with the same address,
                                                            // ignoring case. The fresh identity is then appended
                                                            // at the end, so a refreshed address moves to the
                                                            // end of the list.
                                                            for (int m = 0; m < lstIdentities.Count; m++)
                                                            {
                                                                KSecuredEmail tempEmail = lstIdentities[m];
                                                                if (tempEmail.EmailId.Equals(strEmailid, StringComparison.OrdinalIgnoreCase))
                                                                {
                                                                    lstIdentities.Remove(tempEmail);
                                                                    break;
                                                                }
                                                            }
                                                            lstIdentities.Add(objSecuredEmail);
                                                        }
                                                        m_objEventLogger.fnLog("Got key for " + strEmailid + " Key Status: " + strStatus + " Key Mode: " + strKeyMode, KEventLogger.INFORMATION, false, null);
                                                    }

                                                }
                                            }
                                        }

                                    }
                                }

                                // Handle unregistered e-mails
                                XmlNode unregisteredListNode = objXmlDoc.SelectSingleNode("//unregisteredlist");
                                // Addresses the server reports as unregistered become placeholder
                                // identities in the same list, so later lookups find them without
                                // another request.
                                if (unregisteredListNode != null)
                                {
                                    foreach (XmlNode unregisterdNode in unregisteredListNode.ChildNodes)
                                    {
                                        KSecuredEmail objSecuredEmail = new KSecuredEmail();
                                        objSecuredEmail.EmailId = unregisterdNode.InnerText;
                                        // Attributes is non-null for element nodes. A count above
                                        // zero is what enables reading reason, ref, i and aws.
                                        if (unregisterdNode.Attributes != null && unregisterdNode.Attributes.Count > 0)
                                        {
                                            string strReasonForNotRegistered = unregisterdNode.Attributes["reason"].Value;
                                            if (!string.IsNullOrEmpty(strReasonForNotRegistered))
                                            {
                                                // The reason code is stored as an integer.
                                                // Non-numeric text throws into the outer catch and
                                                // abandons the remaining entries.
                                                objSecuredEmail.ReasonForNotRegistered = Convert.ToInt32(strReasonForNotRegistered);
                                            }
                                            string strKRefValue = "";
                                            if (unregisterdNode.Attributes["ref"] != null)
                                            {
                                                strKRefValue = unregisterdNode.Attributes["ref"].Value;
                                                objSecuredEmail.acceptance_reference = strKRefValue;

                                            }
                                            if (unregisterdNode.Attributes["e"] != null)
                                            {
                                                string strEmailClassificationEnabled = unregisterdNode.Attributes["e"].Value;
                                                
                                            }
                                            string strEmailClassificationCount = "";
                                            if (unregisterdNode.Attributes["i"] != null)
                                            {
                                                strEmailClassificationCount = unregisterdNode.Attributes["i"].Value;
                                                // The i attribute is stored as KeyType. Non-numeric
                                                // text throws into the outer catch, the same way
                                                // reason does.
                                                objSecuredEmail.KeyType = Convert.ToInt32(strEmailClassificationCount);
                                            }
                                            if (unregisterdNode.Attributes["aws"] != null)
                                            {
                                                string strAwsConfigData = unregisterdNode.Attributes["aws"].Value;
                                                string strDecryptedData = "";
                                                // The aws attribute is SymmIOS-encrypted. After
                                                // decryption it holds sibling elements without a
                                                // single root element.
                                                SymmIOS.Decrypt(strAwsConfigData, KSecure.Constants.IOSEXCHANGE, ref strDecryptedData);
                                                XmlDocument objXmlDocForData = new XmlDocument();
                                                // Wrapping in one root element makes the fragment
                                                // parseable. For example,
                                                // "<region>r</region><bucket>b</bucket>" becomes
                                                // "<aws><region>r</region><bucket>b</bucket></aws>".
                                                strDecryptedData = string.Format("<aws>{0}</aws>", strDecryptedData);
                                                objXmlDocForData.LoadXml(strDecryptedData);

                                                //GB space
                                                if (objXmlDocForData.SelectSingleNode("//total_space") != null)
                                                {
                                                    string strTotalspace = objXmlDocForData.SelectSingleNode("//total_space").InnerText;
                                                    if (!string.IsNullOrEmpty(strTotalspace))
                                                    {
                                                        try
                                                        {
                                                            // Parsed as Int32 here. Text that fails to parse is
                                                            // swallowed and the identity keeps its own default.
                                                            objSecuredEmail.total_space = Convert.ToInt32(strTotalspace);
                                                        }
                                                        catch (Exception ex)
                                                        {

                                                        }
                                                    }
                                                }

                                                // This small document has a single root, so // finds
                                                // the element directly under it.
                                                if (objXmlDocForData.SelectSingleNode("//region") != null)
                                                {
                                                    objSecuredEmail.region = objXmlDocForData.SelectSingleNode("//region").InnerText;
                                                }
                                                if (objXmlDocForData.SelectSingleNode("//bucket") != null)
                                                {
                                                    objSecuredEmail.bucket = objXmlDocForData.SelectSingleNode("//bucket").InnerText;
                                                }
                                                if (objXmlDocForData.SelectSingleNode("//awslid") != null)
                                                {
                                                    objSecuredEmail.awslid = objXmlDocForData.SelectSingleNode("//awslid").InnerText;
                                                }
                                                if (objXmlDocForData.SelectSingleNode("//awsp") != null)
                                                {
                                                    objSecuredEmail.awsp = objXmlDocForData.SelectSingleNode("//awsp").InnerText;
                                                }
                                                if (objXmlDocForData.SelectSingleNode("//mode") != null)
                                                {
                                                    objSecuredEmail.gss_upload_mode = objXmlDocForData.SelectSingleNode("//mode").InnerText;
                                                }
                                            }
                                        }
                                        // Unregistered placeholders get the unregistered status
                                        // constant, no added text, the confirmation dialog on, no
                                        // per-session saving of authentication, and the service
                                        // point they were reported from.
                                        objSecuredEmail.Status = Constants.UNREG_STATUS;
                                        objSecuredEmail.AddQuatefenText = false;
                                        objSecuredEmail.ShowSecureConfirmDialog = true;
                                        objSecuredEmail.SaveAuthenticationForSession = false;
                                        objSecuredEmail.ServiceEndPoint = entry.Key;

                                        // Replaces any existing entry for the address, so an
                                        // address that was cached as registered becomes an
                                        // unregistered placeholder if the server now lists it that
                                        // way.
                                        for (int i = 0; i < lstIdentities.Count; i++)
                                        {
                                            KSecuredEmail ksecuredEmail = lstIdentities[i];
                                            if (ksecuredEmail.EmailId.Equals(objSecuredEmail.EmailId, StringComparison.OrdinalIgnoreCase))
                                            {
                                                lstIdentities.Remove(ksecuredEmail);
                                                break;
                                            }

                                        }
                                        lstIdentities.Add(objSecuredEmail);
                                        m_objEventLogger.fnLog("Got unregistered e-mail: " + unregisterdNode.InnerText, KEventLogger.INFORMATION, false, null);
                                    }

                                }
                            }
                            else
                            {
                                // A failed call only logs. The loop continues with the next
                                // service point, and the public-key refresh below still runs.
                                m_objEventLogger.fnLog("Could not get the list of secured email id's, error: " + objCommArgs.m_strMessage, KEventLogger.ERROR, true, null);
                            }

                            // This sits inside the per-service-point loop, so a full refresh over
                            // N service points runs the public-key refresh N times on the same
                            // address list. Its registered and unregistered lists are not used
                            // here.
                            string strRegistered = "";
                            string strNonregistered = "";
                            // Splitting "a@x,b@x" gives ["a@x","b@x"], and each part is looked up
                            // in the local key store.
                            string[] strSeperatedRecipients = strQuatefenEmails.Split(',');
                            if (strSeperatedRecipients != null && strSeperatedRecipients.Length > 0)
                            {
                                fnSeperateRecipients(strSeperatedRecipients, ref strRegistered, ref strNonregistered);
                            }
                        }
                    }
                    // Runs after every service point has been handled, whether or not the calls
                    // succeeded, and writes the whole list. An exception anywhere above skips it.
                    fnSaveSecuredEmailToFile();
                }
                else
                {
                    // Reached when both the cache and the caller's argument give an empty list.
                    m_objEventLogger.fnLog("No identities cached so far, so skipping refresh.", KEventLogger.INFORMATION, false, null);
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the refresh here. Identities merged before it stay in memory
                // but are not written to the cache.
                Utility.fnLogException(m_objEventLogger, ex, "fnLoadSecuredEmails", "");
            }
            finally
            {
                objXmlDoc = null;
            }
        }

        /// <summary>
        /// Sends the whole list in one GET_SERVICE_POINT request and groups the returned ids by
        /// service point in m_arrEmailToURL. It returns false only when an exception occurs: a
        /// server-side failure or an empty reply still returns true, with nothing added.
        /// </summary>
        public bool fnLoadEndPoints(string strEmailList)
        {
            bool bResult = true;
            try
            {
                m_objEventLogger.fnLog("Getting service point for : " + strEmailList, KEventLogger.INFORMATION, false, null);
                // Created lazily with a case-insensitive comparer, so the other methods can look
                // keys up without lower-casing them.
                if (m_arrEmailToURL == null)
                {
                    m_arrEmailToURL = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
                char[] delimiter = new char[] { ',', ';' };
                string[] strAllEmails = strEmailList.Split(delimiter);
                KParameterXmlGenerator objXml = new KParameterXmlGenerator();
                // The list goes out as sent, whether separated by commas or semicolons.
                objXml.fnAddParameter("loginid", strEmailList);
                string strActualRequest = objXml.fnGetXml("parameters");
                CommunicationLayer_GWPAuth.KCommunicationsLayer objComm = new CommunicationLayer_GWPAuth.KCommunicationsLayer();
                // An empty default URL leaves the communications object on its own built-in
                // endpoint.
                if (m_strGWPWebServiceURL.Length > 0)
                {
                    objComm.GWPWebServiceURL = m_strGWPWebServiceURL;
                }
                objComm.ProxyUrl = m_strProxyURL;
                objComm.ProxyBypassList = m_strProxyBypassList;
                objComm.UseTLS12 = m_bUsetTLS12;
                objComm.LogPath = m_strLogPath;
                CommunicationLayer_GWPAuth.KCommEventArgs objCommArgs = objComm.fnExecuteCommand_Sync_GWP("CLIENT", "GET_SERVICE_POINT", strActualRequest);
                if (objCommArgs.m_bResult)
                {
                    if (objCommArgs.m_strResultData.Length > 0)
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.LoadXml(objCommArgs.m_strResultData);
                        // Each service_point element carries one loginid and its sp.
                        XmlNodeList spList = xmlDoc.SelectNodes("//service_point");
                        if (spList != null)
                        {
                            for (int i = 0; i < spList.Count; i++)
                            {
                                XmlNode spNode = spList[i];
                                XmlNode idNode = spNode.SelectSingleNode("loginid");
                                XmlNode serviceEndPointNode = spNode.SelectSingleNode("sp");
                                string strServiceEndPoint = "";
                                // Without an sp element the endpoint stays empty, and the id is
                                // grouped under an empty key.
                                if (serviceEndPointNode != null)
                                {
                                    strServiceEndPoint = serviceEndPointNode.InnerText;
                                    // The NOT_REGISTERED comparison is exact and case-sensitive.
                                    // Such ids are grouped under the default URL so the later
                                    // login-details request still reaches a server.
                                    if (strServiceEndPoint.Equals("NOT_REGISTERED"))
                                    {
                                        strServiceEndPoint = m_strGWPWebServiceURL;
                                        m_objEventLogger.fnLog("Got NOT_REGISTERED for " + strEmailList + " so setting default service point : " + m_strGWPWebServiceURL, KEventLogger.INFORMATION, false, null);
                                    }
                                    else
                                    {
                                        m_objEventLogger.fnLog("Got service point for " + strEmailList + " service point : " + strServiceEndPoint, KEventLogger.INFORMATION, false, null);
                                    }
                                }
                                string strId = "";
                                if (idNode != null)
                                {
                                    strId = idNode.InnerText;
                                }
                                // Keys are stored lower-cased, so the same service point returned
                                // in different case maps to one entry.
                                if (m_arrEmailToURL.ContainsKey(strServiceEndPoint.ToLower()))
                                {
                                    string strExisting = m_arrEmailToURL[strServiceEndPoint.ToLower()];
                                    // The id is appended only if the existing list does not
                                    // already contain it as text, ignoring case.
                                    if (!strExisting.ToLower().Contains(strId.ToLower()))
                                    {
                                        m_objEventLogger.fnLog("Already have this service point in map so just adding email.", KEventLogger.INFORMATION, false, null);
                                        // For example, an existing value "a@x" for a service point
                                        // plus id "b@x" becomes "a@x,b@x".
                                        strExisting = strExisting + "," + strId.ToLower();
                                        m_arrEmailToURL[strServiceEndPoint.ToLower()] = strExisting;
                                    }
                                }
                                else
                                {
                                    m_objEventLogger.fnLog("Got new service point, adding to map. " + strServiceEndPoint.ToLower() + " " + strId.ToLower(), KEventLogger.INFORMATION, false, null);
                                    m_arrEmailToURL.Add(strServiceEndPoint.ToLower(), strId.ToLower());
                                }
                            }
                        }
                    }
                }
                else
                {
                    m_objEventLogger.fnLog("Failed to get service point for " + strEmailList + " error returned by server : " + objCommArgs.m_strMessage, KEventLogger.ERROR, false, null);
                }
            }
            catch (Exception ex)
            {
                bResult = false;
                m_objEventLogger.fnLog("Exception in fnLoadEndPoints, Exception = " + ex.Message, KEventLogger.ERROR, false, null);
            }

            return bResult;
        }

        /// <summary>
        /// Builds an "address,model" pair list from the local key store for every non-empty
        /// recipient and sends it to GET_ENCRYPTION_KEYS. It then hands the reply to
        /// fnUpdatePublicKeys. It returns true on success, and also on a server failure when every
        /// recipient already had a local key.
        /// </summary>
        public bool fnSeperateRecipients(string[] arrRecipients, ref string strRegistered, ref string strNonregistered)
        {
            bool bResult = true;
            try
            {
                string strRecipients = "";
                // The count includes empty entries. Empty entries are never counted as local keys,
                // so any empty element makes the all-local fallback impossible.
                int nRecipients = arrRecipients.Length;
                int nLocallyAvailableKeys = 0;
                string strLocallyAvailableKeys = "";
                for (int j = 0; j < nRecipients; j++)
                {
                    string strRecipient = arrRecipients[j];
                    if (strRecipient.Length > 0)
                    {
                        bool bIsKeyAvailable = false;
                        string strKeyAvailableModel = "null";
                        string strKeyValuesInXML = "";
                        string strPublicKeyModifiedDateTime = "";
                        // An empty return from fnGetPublicKey is treated as a locally held key,
                        // and the model it reports is sent alongside the address.
                        if (string.IsNullOrEmpty(m_objCrypt.fnGetPublicKey(strRecipient, ref strKeyAvailableModel, ref bIsKeyAvailable,
                                            ref strPublicKeyModifiedDateTime, ref strKeyValuesInXML, Utility.fnGetAppBasePath())))
                        {
                            // For recipients a@x (held locally with model M) and b@x (not held),
                            // the string becomes "a@x,M;b@x,null;".
                            strRecipients += strRecipient;
                            strRecipients = strRecipients + "," + strKeyAvailableModel + ";";
                            nLocallyAvailableKeys++;
                            strLocallyAvailableKeys = strLocallyAvailableKeys + strRecipient + ";";
                            continue;
                        }
                        else
                        {
                            // Addresses without a local key are also added to strRegistered, so on
                            // a failed server call the caller still gets them in that list.
                            strRecipients += strRecipient;
                            strRecipients += ",null;";
                            strRegistered += strRecipient + ";";
                            continue;
                        }
                    }
                }
                if (strRecipients.Length > 0)
                {
                    // Trimming removes only the trailing separator: "a@x,M;b@x,null;" becomes
                    // "a@x,M;b@x,null".
                    strRecipients = strRecipients.TrimEnd(new char[] { ';' });
                    m_objEventLogger.fnLog("Calling web service to get public keys.", KEventLogger.INFORMATION, false, null);
                    KParameterXmlGenerator objXml = new KParameterXmlGenerator();
                    objXml.fnAddParameter("strEmailAddressDatePair", strRecipients);
                    CommunicationLayer_GWPAuth.KCommunicationsLayer objComm = new CommunicationLayer_GWPAuth.KCommunicationsLayer();
                    objComm.GWPWebServiceURL = m_strGWPWebServiceURL;
                    objComm.ProxyUrl = m_strProxyURL;
                    objComm.ProxyBypassList = m_strProxyBypassList;
                    objComm.UseTLS12 = m_bUsetTLS12;
                    objComm.LogPath = m_strLogPath;
                    // Uses a gwp root element, unlike the parameters root used by the other
                    // requests in this class.
                    string strXMLRequest = objXml.fnGetXml("gwp");

                    CommunicationLayer_GWPAuth.KCommEventArgs objCommArgs = objComm.fnExecuteCommand_Sync_GWP("KEYS", "GET_ENCRYPTION_KEYS", strXMLRequest);
                    if (objCommArgs.m_bResult)
                    {
                        string strResultXML = objCommArgs.m_strResultData;
                        // Both lists are reset before fnUpdatePublicKeys fills them, which
                        // discards the addresses collected in the loop above.
                        strRegistered = "";
                        strNonregistered = "";
                        bResult = fnUpdatePublicKeys(strResultXML, ref strRegistered, ref strNonregistered);
                        m_objEventLogger.fnLog("Got successful response from the web service", KEventLogger.INFORMATION, false, null);
                    }
                    else
                    {
                        m_objEventLogger.fnLog("Failed to get encryption key. Param :" + strRecipients, KEventLogger.ERROR, true, null);
                        m_objEventLogger.fnLog("Error:" + objCommArgs.m_strMessage, KEventLogger.ERROR, true, null);
                        // The server failed, so the result is true only if every entry, including
                        // any empty ones, had a local key.
                        if (nLocallyAvailableKeys == nRecipients)
                        {
                            m_objEventLogger.fnLog("We have all the keys locally, so using them.", KEventLogger.INFORMATION, false, null);
                            bResult = true;
                        }
                        else
                        {
                            bResult = objCommArgs.m_bResult;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                bResult = false;
                Utility.fnLogException(m_objEventLogger, ex, "fnSeperateRecipients", "");
            }
            return bResult;
        }

        /// <summary>
        /// Applies a key reply to the local key store. For each key element with a status, its
        /// email children are joined into a semicolon list. "nokey" lists go to strNonRegistered;
        /// every other status goes to strRegistered, and "Trial" mode also goes to
        /// strNonRegistered. "changed" keys are updated and "new" keys are added. Any exception
        /// stops processing and returns false.
        /// </summary>
        private bool fnUpdatePublicKeys(string strKeysXML, ref string strRegistered, ref string strNonRegistered)
        {
            bool bResult = true;
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(strKeysXML);

                // The leading // matches key elements at any depth in the reply.
                XmlNodeList keyNodeList = xmlDoc.SelectNodes("//key");
                if (keyNodeList != null)
                {
                    for (int i = 0; i < keyNodeList.Count; i++)
                    {
                        XmlNode keyNode = keyNodeList[i];
                        if (keyNode != null)
                        {
                            string strStatus = "";
                            XmlNode statusNode = keyNode.SelectSingleNode("status");
                            // A key element without a status is skipped entirely.
                            if (statusNode != null)
                            {
                                strStatus = statusNode.InnerText;
                                string strKeyEmails = "";
                                string strFirstEmail = "";

                                XmlNodeList emailNodes = keyNode.SelectNodes("email");
                                if (emailNodes != null)
                                {
                                    int nEmailCount = emailNodes.Count;
                                    for (int k = 0; k < nEmailCount; k++)
                                    {
                                        // Every address ends up followed by a semicolon, because
                                        // both branches below append one after the last address;
                                        // two emails a and b give "a;b;".
                                        strKeyEmails = strKeyEmails + emailNodes[k].InnerText;
                                        // Overwritten on each pass, so after the loop this holds
                                        // the last email's text, and the domain-key branch uses
                                        // that address.
                                        strFirstEmail = emailNodes[k].InnerText;
                                        if (k < nEmailCount - 1)
                                        {
                                            strKeyEmails += ";";

                                        }
                                        else
                                        {
                                            // Runs only for the last email of the element, so with
                                            // several addresses only that one's local key file is
                                            // removed.
                                            if (strStatus.Equals("nokey", StringComparison.CurrentCultureIgnoreCase))
                                            {
                                                // Delete the key, no need to try to get out and get no key again & again
                                                m_objCrypt.fnDeletePublicKeyFile(emailNodes[k].InnerText, Utility.fnGetAppBasePath());
                                                strKeyEmails += ";";
                                            }
                                            else
                                            {
                                                strKeyEmails += ";";
                                            }

                                        }
                                    }

                                    // "nokey" is matched in any case. Those addresses are reported
                                    // as unregistered and none of the key data below is read.
                                    if (strStatus.Equals("nokey", StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        strNonRegistered = strNonRegistered + strKeyEmails;
                                    }
                                    else
                                    {
                                        strRegistered = strRegistered + strKeyEmails;
                                        string strMode = "";
                                        XmlNode modenode = keyNode.SelectSingleNode("mode");
                                        if (modenode != null)
                                        {
                                            strMode = modenode.InnerXml;
                                            // The exact text "Trial" puts the addresses in both
                                            // the registered and the unregistered lists.
                                            if (strMode.Equals("Trial"))
                                            {
                                                strNonRegistered = strNonRegistered + strKeyEmails;
                                            }
                                        }

                                        /*Keys*/
                                        string strKeys = keyNode.SelectSingleNode("keydata").InnerXml;
                                        String strModifiedDate = "";
                                        XmlNode modifieddate = keyNode.SelectSingleNode("modifieddate");
                                        if (modifieddate != null)
                                        {
                                            strModifiedDate = modifieddate.InnerText;
                                        }
                                        // keydata and type are read without null checks. If either
                                        // is missing the call throws, the catch logs it, and this
                                        // and every later key element are left unprocessed.
                                        string strKeyType = keyNode.SelectSingleNode("type").InnerText;

                                        string strGWAURL = "";
                                        XmlNode gwaNode = keyNode.SelectSingleNode("gwa/url");
                                        if (gwaNode != null)
                                        {
                                            strGWAURL = gwaNode.InnerText;
                                        }

                                        if (strKeyType.Equals("domain"))
                                        {
                                            strKeyEmails = strFirstEmail.Substring(strFirstEmail.IndexOf('@') + 1);
                                        }

                                        if (strStatus.Equals("changed", StringComparison.CurrentCultureIgnoreCase))
                                        {
                                            // The list goes to the update with its trailing
                                            // semicolon, and the mode argument is the literal
                                            // "Live" whatever the reply says.
                                            m_objCrypt.fnUpdateContactKey(strKeyEmails, strKeys, strModifiedDate, "Live", strGWAURL, "", Utility.fnGetAppBasePath());
                                        }
                                        if (strStatus.Equals("new", StringComparison.CurrentCultureIgnoreCase))
                                        {
                                            // For example, "a;b;" becomes "a;b" before the key is
                                            // time-stamped and added.
                                            strKeyEmails = strKeyEmails.TrimEnd(new char[] { ';' });
                                            // The modified date, mode and gateway URL are embedded
                                            // into the key XML before it is stored.
                                            strKeys = m_objCrypt.fnAddTimeStamptToKeyXML(strKeys, strModifiedDate, strMode, strGWAURL);
                                            m_objCrypt.fnAddPublicKey(strKeyEmails, strKeys, Utility.fnGetAppBasePath());
                                        }

                                    }

                                }
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                bResult = false;
                Utility.fnLogException(m_objEventLogger, ex, "fnUpdatePublicKeys", "");
            }
            return bResult;
        }

        /// <summary>
        /// Reads the cache file and merges its entries into lstIdentities. The file holds an
        /// encrypted signature string, an Int32 count, then that many encrypted strings, each a
        /// serialized identity for fnSetData. A missing file returns true with nothing loaded.
        /// </summary>
        private bool fnLoadSecuredEmailFromFile()
        {
            bool bResult = true;
            string strFilePath = "";
            try
            {
                // Recreated if null, so the method works even when the constructor failed before
                // creating the list.
                if (lstIdentities == null)
                {
                    lstIdentities = new List<KSecuredEmail>();
                }
                strFilePath = Utility.fnGetAppBasePath() + "\\" + Constants.MY_KEYS_FOLDER;
                strFilePath = strFilePath + "\\" + Constants.KEYS_FILE;
                m_objEventLogger.fnLog("Loading identities from cache", KEventLogger.INFORMATION, false, null);
                // A missing file is not an error: it returns true with no entries.
                if (File.Exists(strFilePath))
                {
                    using (FileStream oFStream = new FileStream(strFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        using (BinaryReader oBStreamReader = new BinaryReader(oFStream))
                        {
                            // ReadString expects the length-prefixed strings
                            // BinaryWriter.Write(string) produces, which is how
                            // fnSaveSecuredEmailToFile writes them.
                            string strReadData = oBStreamReader.ReadString();
                            // The decrypted text is written back into the same variable through
                            // the ref parameter. The returned flag is overwritten by each later
                            // Decrypt call, so it ends up reflecting the most recent one.
                            bResult = KSecure.Symm.Decrypt(strReadData, Constants.PASS, ref strReadData);
                            // A signature mismatch rejects the file and returns false, with no
                            // identities loaded.
                            if (strReadData.Equals(Constants.KEYS_FILE_SIGN))
                            {
                                // The count is stored in plain form, not encrypted. A zero or
                                // negative count loads nothing, and a count larger than the data
                                // throws EndOfStreamException, keeping the entries already read.
                                Int32 nEmailCount = oBStreamReader.ReadInt32();
                                bool bReceivedIdentities = false;
                                for (int i = 0; i < nEmailCount; i++)
                                {
                                    string strReadvAlue = oBStreamReader.ReadString();
                                    bResult = KSecure.Symm.Decrypt(strReadvAlue, Constants.PASS, ref strReadvAlue);
                                    KSecuredEmail objSecuredEmail = new KSecuredEmail();
                                    // fnSetData rebuilds the identity from the string that
                                    // fnGetData produced when the cache was saved.
                                    objSecuredEmail.fnSetData(strReadvAlue);
                                    // Consider the first entry as default e-mail address
                                    if (!bReceivedIdentities)
                                    {
                                        bReceivedIdentities = true;
                                    }
                                    // Same case-insensitive replace-then-append rule as the server
                                    // merge, so a duplicate address later in the file wins.
                                    for (int j = 0; j < lstIdentities.Count; j++)
                                    {
                                        KSecuredEmail tempEmail = lstIdentities[j];
                                        if (tempEmail.EmailId.Equals(objSecuredEmail.EmailId, StringComparison.OrdinalIgnoreCase))
                                        {
                                            lstIdentities.Remove(tempEmail);
                                            break;
                                        }
                                    }
                                    lstIdentities.Add(objSecuredEmail);
                                }
                                oBStreamReader.Close();
                            }
                            else
                            {
                                m_objEventLogger.fnLog("Not a valid quatefen data file, File: " + strFilePath, KEventLogger.ERROR, false, null);
                                bResult = false;
                            }
                        }
                    }
                }
                else
                {
                    m_objEventLogger.fnLog("File does not exist, no cache found.", KEventLogger.INFORMATION, false, null);
                }
            }
            catch (Exception ex)
            {
                // Any read or parse error returns false. Identities added before the error remain
                // in the list.
                bResult = false;
                Utility.fnLogException(m_objEventLogger, ex, "fnLoadSecuredEmailFromFile", "File Path = " + strFilePath);
            }
            return bResult;
        }

        /// <summary>
        /// Write identities to file
        /// </summary>
        /// <returns></returns>
        private bool fnSaveSecuredEmailToFile()
        {
            // Writes the exact layout fnLoadSecuredEmailFromFile reads (signature, count,
            // entries), so any change to either method must be made to both.
            bool bResult = true;
            string strFilePath = "";
            try
            {
                strFilePath = Utility.fnGetAppBasePath() + "\\" + Constants.MY_KEYS_FOLDER;
                strFilePath = strFilePath + "\\" + Constants.KEYS_FILE;
                // FileMode.Create replaces an existing cache completely. If the keys folder does
                // not exist the constructor throws, and the catch returns false.
                using (FileStream oFStream = new FileStream(strFilePath, FileMode.Create))
                {
                    using (BinaryWriter oBStreamWriter = new BinaryWriter(oFStream))
                    {
                        // The signature is written first so the reader can reject a file in any
                        // other format before reading the count.
                        String strEncryptedFileSign = KSecure.Symm.Encrypt(Constants.KEYS_FILE_SIGN, Constants.PASS);
                        oBStreamWriter.Write(strEncryptedFileSign);
                        // Write(int) stores four bytes, matching ReadInt32 in the loader.
                        oBStreamWriter.Write(lstIdentities.Count);
                        foreach (KSecuredEmail temp in lstIdentities)
                        {
                            // Each identity is serialized and encrypted separately, matching the
                            // per-entry Decrypt in the loader.
                            string strData = temp.fnGetData();
                            strData = KSecure.Symm.Encrypt(strData, Constants.PASS);
                            oBStreamWriter.Write(strData);
                        }
                        oBStreamWriter.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                bResult = false;
                Utility.fnLogException(m_objEventLogger, ex, "fnSaveSecuredEmailToFile", "File Path = " + strFilePath);
            }
            return bResult;
        }

        /// <summary>
        /// Sends the semicolon-separated recipients with the sender to GET_NEW_ENCRYPTION_KEYS and
        /// stores any keys in the reply through fnUpdatePublicKeys. It returns true only when the
        /// call succeeds, the reply is non-empty and the keys are applied without error.
        /// </summary>
        public bool fnInvite(string strRecptList, string strSender)
        {
            bool bResult = false;
            try
            {
                string strRecipients = "";
                // Empty parts are skipped: "a@x;;b@x" gives "a@x,null;b@x,null;". The trailing
                // semicolon is kept, unlike in fnSeperateRecipients.
                string[] arrRecipients = strRecptList.Split(new char[] { ';' });
                foreach (string strRecipient in arrRecipients)
                {
                    if (!string.IsNullOrEmpty(strRecipient))
                    {
                        strRecipients += strRecipient;
                        strRecipients += ",null";
                        strRecipients += ";";
                    }
                }

                KParameterXmlGenerator objXml = new KParameterXmlGenerator();
                objXml.fnAddParameter("strEmailAddressDatePair", strRecipients);
                objXml.fnAddParameter("strInviteEmail", strSender);

                CommunicationLayer_GWPAuth.KCommunicationsLayer objComm = new CommunicationLayer_GWPAuth.KCommunicationsLayer();
                // Falls back to the constant when the configured URL is empty. Per-address service
                // points are not consulted for this call.
                if (string.IsNullOrEmpty(m_strGWPWebServiceURL))
                {
                    objComm.GWPWebServiceURL = Constants.WEB_SERVICE_URL;
                }
                else
                {
                    objComm.GWPWebServiceURL = m_strGWPWebServiceURL;
                }
                objComm.ProxyUrl = m_strProxyURL;
                objComm.ProxyBypassList = m_strProxyBypassList;
                objComm.UseTLS12 = m_bUsetTLS12;
                objComm.LogPath = m_strLogPath;
                CommunicationLayer_GWPAuth.KCommEventArgs objCommArgs = objComm.fnExecuteCommand_Sync_GWP("KEYS", "GET_NEW_ENCRYPTION_KEYS", objXml.fnGetXml("parameters"));
                if (objCommArgs.m_bResult)
                {
                    string strResultXML = objCommArgs.m_strResultData;
                    // An empty reply leaves the result false even though the server reported
                    // success.
                    if (strResultXML.Length > 0)
                    {
                        string strRegistered = "";
                        string strNonRegistered = "";
                        // The registered and unregistered lists are filled but not used; only the
                        // local key store changes.
                        bResult = fnUpdatePublicKeys(strResultXML, ref strRegistered, ref strNonRegistered);
                    }
                }
                else
                {
                    bResult = false;
                    m_objEventLogger.fnLog("Could not invite recipients, server returned error : " + objCommArgs.m_strMessage, KEventLogger.ERROR, false, null);
                }
            }
            catch (Exception ex)
            {
                Utility.fnLogException(m_objEventLogger, ex, "fnInvite", ex.Message);
                bResult = false;
            }
            return bResult;
        }

        /// <summary>
        /// Uploads a file in gzip-compressed, base64-encoded chunks of up to 1 MiB through
        /// UPLOAD_GSS_FILE, routed to the service point of strEmail. It returns 0 on success and
        /// then deletes the local file, -1 when the server's error data is code 5, and -2 for any
        /// other failure. bOffline is set when no service point could be found or the server
        /// returned no error data.
        /// </summary>
        public int uploadGXKToLocalStorage(string strPath, string strEmail, KSecuredEmail identity, string strType, ref bool bOffline)
        {
            int nResult = 0;
            try
            {
                // fnLoadEndPoints returns false only after an exception, so a server-side lookup
                // failure still continues to the upload using whatever the map holds.
                bool bStatus = fnLoadEndPoints(strEmail);
                string strFileName = Path.GetFileName(strPath);
                if (bStatus)
                {
                    // The file length is taken before reading so the loop can tell which chunk is
                    // the last.
                    var fileSize = new FileInfo(strPath).Length;

                    using (Stream stream = File.OpenRead(strPath))
                    {
                        byte[] buffer = new byte[1048576];
                        int bytesRead;
                        long nTotalBytesReadSoFar = 0;
                        // Read may return fewer bytes than requested. The last chunk is detected
                        // from the running total, so a short read does not end the upload early.
                        while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            nTotalBytesReadSoFar += bytesRead;
                            // Each chunk is compressed on its own, so the receiver can decompress
                            // every chunk without the others.
                            MemoryStream memoryStreamToCompress = new MemoryStream();
                            System.IO.Compression.GZipStream compressingStream =
                                        new System.IO.Compression.GZipStream(memoryStreamToCompress,
                                        System.IO.Compression.CompressionMode.Compress);
                            for (int i = 0; i < bytesRead; i++)
                            {
                                compressingStream.WriteByte(buffer[i]);
                            }
                            // Closing the gzip stream writes its final block and footer. Reading
                            // the MemoryStream before this would give an incomplete archive;
                            // ToArray still works after the MemoryStream has been closed.
                            compressingStream.Close();
                            string strBase64FileChunk = Convert.ToBase64String(memoryStreamToCompress.ToArray());
                            compressingStream.Close();
                            memoryStreamToCompress.Close();

                            compressingStream.Dispose();
                            memoryStreamToCompress.Dispose();

                            string strService = "GSS";
                            string strMethod = "UPLOAD_GSS_FILE";
                            string strParamXml = "<parameters>";
                            string strFileNameToSend = "/" + strEmail + "/" + strFileName;
                            strParamXml += "<fn>" + SymmIOS.Encrypt(strFileNameToSend, KSecure.Constants.IOSEXCHANGE) + "</fn>";
                            // ds is the uncompressed size of this chunk, not the size of the
                            // compressed data.
                            strParamXml += "<ds>" + SymmIOS.Encrypt(bytesRead.ToString(), KSecure.Constants.IOSEXCHANGE) + "</ds>";

                            strParamXml += "<d>" + strBase64FileChunk + "</d>";
                            // For a 2.5 MiB file the chunks are 1048576, 1048576 and 524288 bytes.
                            // The third brings the total to 2621440, which equals the file size,
                            // so only that chunk sends lp True. An empty file sends no chunks.
                            if (nTotalBytesReadSoFar == fileSize)
                            {
                                strParamXml += "<lp>True</lp>";
                            }
                            else
                            {
                                strParamXml += "<lp>False</lp>";
                            }
                            strParamXml += "<m>" + SymmIOS.Encrypt(strType, KSecure.Constants.IOSEXCHANGE) + "</m>";
                            // The identity's key reference is sent in plain form, unlike the file
                            // name, size and type.
                            strParamXml += "<ref>" + identity.strPrivateGssKeyValueRef + "</ref>";
                            strParamXml += "</parameters>";
                            CommunicationLayer_GWPAuth.KCommunicationsLayer objComm = new CommunicationLayer_GWPAuth.KCommunicationsLayer();

                            string strSrvPt = "";
                            // Here the comma list is split and compared exactly, ignoring case,
                            // and the first service point listing the address wins.
                            foreach (KeyValuePair<string, string> entry in m_arrEmailToURL)
                            {
                                if (Array.Exists(entry.Value.Split(','), x => x.Equals(strEmail, StringComparison.OrdinalIgnoreCase)))
                                {
                                    strSrvPt = entry.Key;
                                    break;
                                }
                            }

                            // With no mapped service point the configured default is used, and the
                            // constant only when that is empty too.
                            if (string.IsNullOrEmpty(strSrvPt))
                            {
                                if (string.IsNullOrEmpty(m_strGWPWebServiceURL))
                                {
                                    objComm.GWPWebServiceURL = Constants.WEB_SERVICE_URL;
                                }
                                else
                                {
                                    objComm.GWPWebServiceURL = m_strGWPWebServiceURL;
                                }
                            }
                            else
                            {
                                objComm.GWPWebServiceURL = strSrvPt;
                            }
                            objComm.ProxyUrl = m_strProxyURL;
                            objComm.ProxyBypassList = m_strProxyBypassList;
                            objComm.UseTLS12 = m_bUsetTLS12;
                            objComm.LogPath = m_strLogPath;
                            objComm.NTimeOut = 300000;
                            CommunicationLayer_GWPAuth.KCommEventArgs objCommArgs = objComm.fnExecuteCommand_Sync_GWP(strService, strMethod, strParamXml);
                            // The first failed chunk stops the upload; later chunks are not sent.
                            if (!objCommArgs.m_bResult)
                            {
                                m_objEventLogger.fnLog("Failed to upload file to appliance GSS. Error :" + objCommArgs.m_strMessage, KEventLogger.INFORMATION, false, null);
                                int nCode = -1;
                                if (!string.IsNullOrEmpty(objCommArgs.m_strResultData))
                                {
									try
									{
										// Non-numeric error data is swallowed and the code stays
										// -1, which leads to -2.
										nCode = Convert.ToInt32(objCommArgs.m_strResultData);
									}
									catch(Exception)
									{

									}

									// Only server code 5 yields -1; every other code gives -2
									// without marking the upload as offline.
									if(nCode == 5)
                                    {
										nResult = -1;
									}
									else
									{
										nResult = -2;
									}                                    
                                }
                                else
                                {
                                    // No error data at all is treated as a connection problem: -2
                                    // and offline.
                                    nResult = -2;
                                    bOffline = true;
                                }
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // Reached only when the endpoint lookup threw an exception.
                    m_objEventLogger.fnLog("Failed to upload file to appliance as we could not get the service point.", KEventLogger.INFORMATION, false, null);
                    nResult = -2;
                    bOffline = true;
                }
            }
            catch (Exception ex)
            {
                m_objEventLogger.fnLog("Exception in uploadGXKToLocalStorage, exception = " + ex.Message, KEventLogger.ERROR, false, null);
                nResult = -2;
            }
            finally
            {
                // The local file is removed only when every chunk succeeded. A failed delete is
                // swallowed and the result stays 0.
                if (nResult == 0)
                {
                    try
                    {
                        if (!bOffline)
                        {
                            File.Delete(strPath);
                        }
                    }
                    catch (Exception ex)
                    {

                    }
                }
            }
            return nResult;
        }

        /// <summary>
        /// Reports monthly usage through UPDATE_GSS_USAGE. It returns 0 on success, and also when
        /// the server answers with code 3 and bCheckValidity is true. It returns -2 for code 2, and
        /// -1 for any other code or any exception.
        /// </summary>
        public int fnSendStats(string strUID, int nMonth, int nYear, int nUniqueRecipients, int nEmailsSent, string strNotes, bool bCheckValidity)
        {
            int nResult = 0;
            try
            {
                string strService = "CLIENT";
                string strMethod = "UPDATE_GSS_USAGE";
                // Values are concatenated without XML escaping; only the notes are wrapped in
                // CDATA.
                string strParamXml = "<gwp><parameters><uid>" + strUID + "</uid><month>" + nMonth.ToString() + "</month>" +
                    "<year>" + nYear.ToString() + "</year>" +
                    "<unique_mails_sent>" + nUniqueRecipients.ToString() + "</unique_mails_sent>" +
                    "<total_mails_sent>" + nEmailsSent + "</total_mails_sent>" +
                    "<notes><![CDATA[" + strNotes + "]]></notes>" +
                    "</parameters></gwp>";

                // The whole inner document is encrypted with SymmIOS and sent as the text of a
                // parameters element.
                strParamXml = "<parameters>" + SymmIOS.Encrypt(strParamXml, KSecure.Constants.IOSEXCHANGE) + "</parameters>";

                CommunicationLayer_GWPAuth.KCommunicationsLayer objComm = new CommunicationLayer_GWPAuth.KCommunicationsLayer();
                // Always uses the configured or built-in default endpoint, never a per-address
                // service point.
                if (string.IsNullOrEmpty(m_strGWPWebServiceURL))
                {
                    objComm.GWPWebServiceURL = Constants.WEB_SERVICE_URL;
                }
                else
                {
                    objComm.GWPWebServiceURL = m_strGWPWebServiceURL;
                }
                objComm.ProxyUrl = m_strProxyURL;
                objComm.ProxyBypassList = m_strProxyBypassList;
                objComm.UseTLS12 = m_bUsetTLS12;
                objComm.LogPath = m_strLogPath;
                CommunicationLayer_GWPAuth.KCommEventArgs objCommArgs = objComm.fnExecuteCommand_Sync_GWP(strService, strMethod, strParamXml);
                if (!objCommArgs.m_bResult)
                {
                    // Convert.ToInt32 returns 0 for null data, which leads to -1. Non-numeric text
                    // throws, and the catch also returns -1.
                    int nCode = Convert.ToInt32(objCommArgs.m_strResultData);
                    if (nCode == 3 && bCheckValidity == true)
                    {
                        nResult = 0;
                    }
                    else
                    {
                        if (nCode == 2)
                        {
                            nResult = -2;
                        }
                        else
                        {
                            nResult = -1;
                        }
                        m_objEventLogger.fnLog("Could not update the stats, server returned error : " + objCommArgs.m_strMessage, KEventLogger.ERROR, false, null);
                    }
                }
            }
            catch (Exception ex)
            {
                Utility.fnLogException(m_objEventLogger, ex, "fnSendStats", ex.Message);
                nResult = -1;
            }
            return nResult;
        }

        /// <summary>
        /// Authenticates login_id with a password through AUTHENTICATE_ADMIN_AND_GET_CORPORATE_KEYS
        /// and stores one identity per returned address in lstIdentitiesforIncoming, each with its
        /// key unwrapped from a GXK container and re-encrypted with the password. Revoked addresses
        /// add old keys to base identities in lstIdentities. It returns false with strError set on
        /// a server error or exception. When login_id's identity cannot be found it only logs and
        /// still returns true.
        /// </summary>
        public bool fnLoadIdentitiesUsingServiceAccount(string strEmailList, string login_id, string password, out string strError)
        {
            bool status = true;
            strError = "";
            try
            {
               KSecuredEmail identity = null;
                string strServicePoint = "";
                // The map is null until fnLoadEndPoints has run once. The match is a
                // case-insensitive substring test on each comma list.
                if(m_arrEmailToURL != null)
                {
                    foreach(KeyValuePair<string, string> entry in m_arrEmailToURL)
                    {
                        if(entry.Value.ToLower().Contains(login_id.ToLower()))
                        {
                            strServicePoint = entry.Key;
                            break;
                        }
                    }
                }
                if(string.IsNullOrEmpty(strServicePoint))
                { 
                    // Only an exception during the lookup makes status false.
                    status = fnLoadEndPoints(login_id);                   
                }

                if (status)
                {
                    // The login's own identity supplies the key used to unwrap every returned GXK
                    // container below.
                    identity = lstIdentities.Find(x => x.EmailId.Equals(login_id, StringComparison.OrdinalIgnoreCase));
                    if (identity != null)
                    {
                        identity.UserPass = password;
                    }

                    // Missing or key-less identities are fetched from the server with login_id as
                    // the sender filter.
                    if (identity == null || string.IsNullOrEmpty(identity.Keys))
                    {
                        // fnLoadSecuredEmails replaces the entry in lstIdentities with a new
                        // object, so the password set above is lost. That is why the identity is
                        // looked up again and the password reassigned.
                        fnLoadSecuredEmails(login_id);
                    }
                }
                identity = lstIdentities.Find(x => x.EmailId.Equals(login_id, StringComparison.OrdinalIgnoreCase));

                if (status && identity != null)
                {
                    identity.UserPass = password;

                    KParameterXmlGenerator objXml = new KParameterXmlGenerator();                    
                    objXml.fnAddParameter("userid", login_id);
                    // The password is sent SymmIOS-encrypted. The user id and email list are sent
                    // in plain form.
                    objXml.fnAddParameter("password", SymmIOS.Encrypt(password, KSecure.Constants.IOSEXCHANGE));                  
                    objXml.fnAddParameter("emails", strEmailList);

                    string strActualRequest = objXml.fnGetXml("parameters");
                    CommunicationLayer_GWPAuth.KCommunicationsLayer objComm =
                            new CommunicationLayer_GWPAuth.KCommunicationsLayer();


                    // The map is non-null here: either the first search found an entry or
                    // fnLoadEndPoints created it. An empty map falls back to the default URL for
                    // login_id.
                    if(m_arrEmailToURL.Count == 0)
                    {
                        m_arrEmailToURL.Add(m_strGWPWebServiceURL, login_id);
                    }

                    foreach (KeyValuePair<string, string> entry in m_arrEmailToURL)
                    {
                        if (entry.Value.ToLower().Contains(login_id.ToLower()))
                        {
                            strServicePoint = entry.Key;
                            break;
                        }
                    }
                    // status is always true inside this block, so only the empty check decides. An
                    // empty service point uses the configured default URL.
                    if (status && string.IsNullOrEmpty(strServicePoint))
                    {
                        objComm.GWPWebServiceURL = m_strGWPWebServiceURL;
                    }
                    else
                    {
                        objComm.GWPWebServiceURL = strServicePoint;
                    }

                    objComm.ProxyUrl = m_strProxyURL;
                    objComm.ProxyBypassList = m_strProxyBypassList;
                    objComm.UseTLS12 = m_bUsetTLS12;
                    objComm.LogPath = m_strLogPath;
                    CommunicationLayer_GWPAuth.KCommEventArgs objCommArgs =
                        objComm.fnExecuteCommand_Sync_GWP("CLIENT", "AUTHENTICATE_ADMIN_AND_GET_CORPORATE_KEYS", strActualRequest, true);
                    if (objCommArgs.m_bResult)
                    {
                        string strResultXML = objCommArgs.m_strResultData;
                        if (!string.IsNullOrEmpty(strResultXML))
                        {
                            XmlDocument objXmlDoc = new XmlDocument();
                            objXmlDoc.LoadXml(strResultXML);
                            // Each decryption_key element describes one address. The leading //
                            // finds them at any depth.
                            XmlNodeList loginNodeList = objXmlDoc.SelectNodes("//decryption_key");
                            if (loginNodeList != null)
                            {
                                foreach (XmlNode loginNode in loginNodeList)
                                {
                                    XmlNode emailNode = loginNode.SelectSingleNode("email");
                                    string strEmail = "";
                                    if (emailNode != null)
                                    {
                                        strEmail = emailNode.InnerText;
                                    }

                                    // A decryptionkey_in_gxk element with no text means the
                                    // address has no key; the reason is read only in that case.
                                    XmlNode keyroleinGXKNode = loginNode.SelectSingleNode("decryptionkey_in_gxk");
                                    string strGXKData = "";
                                    string strDecKeyValue = "";

                                    string strReason = "";
                                    if (keyroleinGXKNode != null)
                                    {
                                        strGXKData = keyroleinGXKNode.InnerText;
                                        if (!string.IsNullOrEmpty(strGXKData))
                                        {
                                            GXKFile objGXKFile = new GXKFile();
                                            // The element text is base64 and decodes to the bytes
                                            // of a GXK container.
                                            objGXKFile.InputData = System.Convert.FromBase64String(strGXKData);
                                            // Both the load and the restore return 0 on success.
                                            // Any other result leaves the key empty, and the
                                            // address is then stored as unregistered.
                                            int nResult = objGXKFile.fnLoadGXKFromBuffer();
                                            if (nResult == 0)
                                            {
                                                nResult = objGXKFile.fnRestoreFromBuffer(login_id, identity.Keys);
                                                if (nResult == 0)
                                                {
                                                    // The restored output bytes are decoded as UTF-8 to
                                                    // get the key text.
                                                    strDecKeyValue = System.Text.Encoding.UTF8.GetString(objGXKFile.OutputData);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Dont have a key
                                            XmlNode role_Removed = loginNode.SelectSingleNode("reason");
                                            if (role_Removed != null)
                                            {
                                                strReason = role_Removed.InnerText;
                                            }
                                        }
                                    }

                                    if (strEmail.ToLower().Contains(".revoked."))
                                    {
                                        string strBaseEmail = strEmail.Substring(0, strEmail.LastIndexOf(".revoked"));
                                        string strRevokedPostFix = strEmail.Substring(strEmail.LastIndexOf(".") + 1);
                                        int nTag = 0;
                                        bool tryResult = false;
                                        try
                                        {
                                            tryResult = int.TryParse(strRevokedPostFix, out nTag);
                                        }
                                        catch (Exception ex)
                                        {
                                            tryResult = false;
                                        }

                                        if (tryResult)
                                        {
                                            string strOldKey = strDecKeyValue;
                                            KSecuredEmail objIdentity = lstIdentities.Find(x => x.EmailId.Equals(strBaseEmail, StringComparison.OrdinalIgnoreCase));
                                            if (objIdentity != null)
                                            {
                                                objIdentity.fnAddOldKey(strOldKey);
                                            }
                                            else
                                            {
                                                m_objEventLogger.fnLog("The revoked identity: " + strEmail + " cannot get a base email", KEventLogger.ERROR, false, null);
                                            }
                                        }

                                    }
                                    else
                                    {
                                        // Identities built here exist only in
                                        // lstIdentitiesforIncoming and are not written to the
                                        // cache file.
                                        KSecuredEmail objSecuredEmail = new KSecuredEmail();

                                        // The key is stored encrypted with the password passed in,
                                        // so reading it later needs that same password. An empty
                                        // key stays empty.
                                        strDecKeyValue = string.IsNullOrEmpty(strDecKeyValue) ? "" : KSecure.Symm.Encrypt(strDecKeyValue, password);
                                        objSecuredEmail.EmailId = strEmail;
                                        objSecuredEmail.Keys = strDecKeyValue;

                                        objSecuredEmail.Username = login_id;
                                        objSecuredEmail.UserPass = password;
                                        // Without a key the address gets the unregistered status
                                        // and the server's reason is logged as a warning.
                                        if (string.IsNullOrEmpty(strDecKeyValue))
                                        {
                                            objSecuredEmail.Status = Constants.UNREG_STATUS;
                                            m_objEventLogger.fnLog(strEmail + " is not active, reason from server is " + strReason, KEventLogger.WARNING, false, null);
                                        }
                                        else
                                        {
                                            objSecuredEmail.Status = "Active";
                                        }
                                        // Same replace-or-append rule as the main list, keyed by
                                        // address and ignoring case.
                                        KSecuredEmail localIdentity = lstIdentitiesforIncoming.Find(x => x.EmailId.Equals(strEmail, StringComparison.OrdinalIgnoreCase));
                                        // Remove, if it already exists.
                                        if (localIdentity != null)
                                        {
                                            lstIdentitiesforIncoming.Remove(localIdentity);
                                            lstIdentitiesforIncoming.Add(objSecuredEmail);
                                        }
                                        else
                                        {
                                            lstIdentitiesforIncoming.Add(objSecuredEmail);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // The server's message is handed back to the caller through strError.
                        strError = objCommArgs.m_strMessage;
                        status = false;
                    }
                }
                else
                {
                    m_objEventLogger.fnLog("could not get the end point for" + login_id, KEventLogger.ERROR, false, null);
                }
            }
            catch (Exception ex)
            {
                m_objEventLogger.fnLog(ex.Message, KEventLogger.ERROR, false, null);
                strError = ex.Message;
                status = false;
            }

            return status;
        }

        /// <summary>
        /// Decodes the licensing model into JSON and applies its first product's feature flags and
        /// extended settings to the identity, overriding values parsed from XML. It then parses the
        /// classification value. Any exception is logged, and whatever was already set on the
        /// identity stays set.
        /// </summary>
        private void setConfigurationsFromLicensingModel(KSecuredEmail objSecureMail, string strLicensingModel, string strClassificationConfigValue)
        {
            try
            {
                string strLicensingData = "";

                // lm is SymmIOS-encrypted base64 of UTF-8 JSON; each of these three steps undoes
                // one layer.
                SymmIOS.Decrypt(strLicensingModel, KSecure.Constants.IOSEXCHANGE, ref strLicensingData);
                byte[] base64EncodedBytes = System.Convert.FromBase64String(strLicensingData);
                strLicensingModel = System.Text.Encoding.UTF8.GetString(base64EncodedBytes);

                System.Web.Script.Serialization.JavaScriptSerializer jss = new System.Web.Script.Serialization.JavaScriptSerializer();
                // The result is a dictionary whose nested objects come back as further
                // dictionaries and whose arrays come back as ArrayList, which the casts below rely
                // on.
                var dictionary = jss.Deserialize<Dictionary<string, Object>>(strLicensingModel);
                // The key must be present. A missing key throws KeyNotFoundException and nothing
                // is changed on the identity.
                string strExtendedData = dictionary["feature_extended_conf_data"].ToString();
                Dictionary<string, Object> listExtendedData = null;
                // Extended data is itself base64 JSON, keyed by feature code, plus a general G
                // section.
                if (!string.IsNullOrEmpty(strExtendedData))
                {
                    byte[] base64EncodedBytesForExtendedData = System.Convert.FromBase64String(strExtendedData);
                    string strExtendedJsonData = System.Text.Encoding.UTF8.GetString(base64EncodedBytesForExtendedData);
                    System.Web.Script.Serialization.JavaScriptSerializer extendedJss = new System.Web.Script.Serialization.JavaScriptSerializer();
                    listExtendedData = extendedJss.Deserialize<Dictionary<string, Object>>(strExtendedJsonData);
                }

                // Only the first product in the list is read.
                var productList = dictionary["products"] as System.Collections.ArrayList;

                if (productList != null && productList.Count > 0)
                {
                    // Baseline before the per-feature flags: a feature missing from the list ends
                    // up off, even if the XML enabled it. For example, force_encryption true in
                    // XML becomes false unless L1F2 sets it again.
                    objSecureMail.allow_valid_from = false;
                    objSecureMail.allow_recall = false;
                    objSecureMail.AllowNotifications = false;
                    objSecureMail.protect_attachments = false;
                    objSecureMail.geofenceEnabled = false;
                    objSecureMail.AuthenticateWhileSending = false;
                    objSecureMail.forceEncryption = false;
                    objSecureMail.apply_sender_domain_policy = false;
                    objSecureMail.store_email_to_gss_folder = "True";
                    objSecureMail.ShowSecureConfirmDialog = true;
                    objSecureMail.autoUpdate = true;

                    Dictionary<string, Object> individualProduct = productList[0] as Dictionary<string, Object>;
                    if(individualProduct != null)
                    {
                        var featuresList = individualProduct["features"] as System.Collections.ArrayList;
                        if(featuresList != null)
                        {
                            for(int i=0; i< featuresList.Count; i++)
                            {
                                Dictionary<string, Object> individualFeature = featuresList[i] as Dictionary<string, Object>;
                                string strCode = individualFeature["code"] as string;
                                // The enabled value is read as a string. A JSON boolean is not a
                                // string, so the cast gives null, and Convert.ToBoolean on a null
                                // string returns false.
                                string strEnabled = individualFeature["bEnabledForTheGroup"] as string;
                                bool bFeatureEnabled = false;

                                try
                                {
                                    // Text other than true or false is swallowed and leaves the
                                    // feature off.
                                    bFeatureEnabled = System.Convert.ToBoolean(strEnabled);
                                }
                                catch(Exception)
                                {

                                }

                                // Only these codes map to an on/off flag here. Other codes, such
                                // as L1, change nothing at this point but can still carry extended
                                // settings below.
                                if(strCode.Equals("L2")) // Set validity time
                                {
                                    objSecureMail.allow_valid_from = bFeatureEnabled;
                                }
                                else if(strCode.Equals("L3")) // Set Recall Time
                                {
                                    objSecureMail.allow_recall = bFeatureEnabled;
                                }
                                else if(strCode.Equals("L4")) // Notifications
                                {
                                    objSecureMail.AllowNotifications = bFeatureEnabled;
                                }
                                else if(strCode.Equals("L6")) // Security Policy
                                {
                                    objSecureMail.protect_attachments = bFeatureEnabled;
                                }
                                else if(strCode.Equals("L13")) // Geofencing and Templates
                                {
                                    objSecureMail.geofenceEnabled = bFeatureEnabled;
                                }

                                // Extended settings are looked up under the same feature code, so
                                // they apply in the order features appear in the list.
                                if(listExtendedData != null && listExtendedData.ContainsKey(strCode))
                                {
                                    Dictionary<string, Object> extendedConfigPerFeature = listExtendedData[strCode] as Dictionary<string, Object>;
                                    if(extendedConfigPerFeature.Count > 0)
                                    {
                                        foreach (KeyValuePair<string, Object> entry in extendedConfigPerFeature)
                                        {
                                            string strKey = entry.Key;
                                            if (strCode.Equals("L1"))
                                            {
                                                if (strKey.Equals("L1F1")) // Auth For every Email
                                                {
                                                    try
                                                    {
                                                        // Convert.ToBoolean on an object accepts a JSON
                                                        // boolean or a true/false string; anything else is
                                                        // swallowed and leaves the baseline value.
                                                        objSecureMail.AuthenticateWhileSending = System.Convert.ToBoolean(entry.Value);
                                                    }
                                                    catch (Exception)
                                                    {

                                                    }
                                                }
                                                else if (strKey.Equals("L1F2")) // Always Encrypt outgoing emails
                                                {
                                                    try
                                                    {
                                                        objSecureMail.forceEncryption = System.Convert.ToBoolean(entry.Value);
                                                    }
                                                    catch (Exception)
                                                    {

                                                    }
                                                }
                                                else if (strKey.Equals("L1F3")) // Always Apply Sender Domain Policy
                                                {
                                                    try
                                                    {
                                                        objSecureMail.apply_sender_domain_policy = System.Convert.ToBoolean(entry.Value);
                                                    }
                                                    catch (Exception)
                                                    {

                                                    }
                                                }
                                                else if (strKey.Equals("L1F4"))  // Save to GSS folder
                                                {
                                                    // A non-string value gives null through the as cast,
                                                    // and null is what gets stored.
                                                    objSecureMail.store_email_to_gss_folder = entry.Value as string; ;
                                                }
                                                else if (strKey.Equals("L1F5")) // Show Confirm dialog
                                                {
                                                    try
                                                    {
                                                        objSecureMail.ShowSecureConfirmDialog = System.Convert.ToBoolean(entry.Value);
                                                    }
                                                    catch (Exception)
                                                    {

                                                    }
                                                }
                                            }
                                            else if (strCode.Equals("L5"))
                                            {
                                                if (strKey.Equals("L5F1"))
                                                {
                                                    try
                                                    {
                                                        string strDecoded = entry.Value as string;
                                                        strDecoded = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(strDecoded));
                                                    }
                                                    catch (Exception)
                                                    {

                                                    }
                                                }
                                            }
                                            else if (strCode.Equals("L6"))
                                            {
                                                // The prompt template text is stored as received.
                                                if (strKey.Equals("L6F1"))  // Template
                                                {
                                                    objSecureMail.sp_prompt = entry.Value as string;
                                                }
                                            }

                                            // GF keys are checked in every feature's extended
                                            // settings, whatever the feature code.
                                            if (strKey.Equals("GF1"))
                                            {
                                                try
                                                {
                                                    // Convert.ToInt32 on an object handles a JSON number
                                                    // or a numeric string; any other value is swallowed.
                                                    objSecureMail.TimeoutInMins = System.Convert.ToInt32(entry.Value);
                                                }
                                                catch (Exception)
                                                {

                                                }

                                            }
                                            else if (strKey.Equals("GF2"))
                                            {
                                                try
                                                {
                                                    string temp = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(entry.Value as string));
                                                }
                                                catch (Exception)
                                                {

                                                }
                                            }
                                            else if (strKey.Equals("GF4"))
                                            {
                                                try
                                                {
                                                    objSecureMail.autoUpdate = System.Convert.ToBoolean(entry.Value);
                                                }
                                                catch (Exception)
                                                {

                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // The G section is applied after all features, so its GF1 and GF4 values
                        // override any set inside a feature's extended settings.
                        if(listExtendedData != null)
                        {
                            foreach (KeyValuePair<string, Object> entry in listExtendedData)
                            {
                                string strKey = entry.Key;
                                if(strKey.Equals("G"))
                                {
                                    Dictionary<string, Object> extendedConfigPerFeature = listExtendedData[strKey] as Dictionary<string, Object>;
                                    if (extendedConfigPerFeature.Count > 0)
                                    {
                                        foreach (KeyValuePair<string, Object> individualData in extendedConfigPerFeature)
                                        {
                                            string strTempKey = individualData.Key;
                                            
                                            if (strTempKey.Equals("GF1"))
                                            {
                                                try
                                                {
                                                    objSecureMail.TimeoutInMins = System.Convert.ToInt32(individualData.Value);
                                                }
                                                catch (Exception)
                                                {

                                                }

                                            }
                                            else if (strTempKey.Equals("GF2"))
                                            {
                                                string temp = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(individualData.Value as string));
                                            }
                                            else if (strTempKey.Equals("GF4"))
                                            {
                                                try
                                                {
                                                    objSecureMail.autoUpdate = System.Convert.ToBoolean(individualData.Value);
                                                }
                                                catch (Exception)
                                                {

                                                }
                                            }

                                        }
                                    }

                                }

                            }
                        }
                        
                    }
                    else
                    {
                        // No identity fields are changed beyond the baseline already applied
                        // above.
                        m_objEventLogger.fnLog("Did not get actual features for a product in config json.", KEventLogger.ERROR, false, null);
                    }
                }
                else
                {
                    // Without products, none of the baseline resets run, so the XML-derived flags
                    // stay in place.
                    m_objEventLogger.fnLog("Did not get products part in config json.", KEventLogger.WARNING, false, null);
                }

                // The classification value goes through the same decrypt, base64 and JSON steps as
                // the licensing model. A missing L8 key throws KeyNotFoundException, which the
                // outer catch logs after the product settings have already been applied.
                if (!string.IsNullOrEmpty(strClassificationConfigValue))
                {
                    string strClassificationData = "";

                    SymmIOS.Decrypt(strClassificationConfigValue, KSecure.Constants.IOSEXCHANGE, ref strClassificationData);
                    if (!string.IsNullOrEmpty(strClassificationData))
                    {
                        string decodedData = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(strClassificationData));

                        if (!string.IsNullOrEmpty(decodedData))
                        {
                            System.Web.Script.Serialization.JavaScriptSerializer jssforLmc = new System.Web.Script.Serialization.JavaScriptSerializer();
                            var lmcDictionary = jssforLmc.Deserialize<Dictionary<string, Object>>(decodedData);
                            if (lmcDictionary != null)
                            {
                                Dictionary<string, Object> listAuditConfigData = lmcDictionary["L8"] as Dictionary<string, Object>;
                                if (listAuditConfigData != null)
                                {
                                    foreach (KeyValuePair<string, Object> entry in listAuditConfigData)
                                    {
                                        string strKey = entry.Key;
                                        if (strKey.Equals("L8F2"))
                                        {
                                            Byte[] classificationURLBytes = System.Convert.FromBase64String(entry.Value as string);
                                            String url = System.Text.Encoding.UTF8.GetString(classificationURLBytes);
                                        }
                                        else if (strKey.Equals("L8F3")) // Audit type (Remote or local)
                                        {
                                            Byte[] classificationAuditType = System.Convert.FromBase64String(entry.Value as string);
                                            String auditType = System.Text.Encoding.UTF8.GetString(classificationAuditType);
                                        }
                                        else if (strKey.Equals("L8F4")) // Use default Audit agent or overridden
                                        {
                                            try
                                            {
                                                int b = System.Convert.ToInt32(entry.Value);
                                            }
                                            catch (Exception)
                                            {

                                            }
                                        }
                                        else if (strKey.Equals("L8F5"))  // Config Payload
                                        {
                                            string strConfData = entry.Value as string;
                                            Byte[] strPayloadBytes = System.Convert.FromBase64String(strConfData);
                                            String strPayload = System.Text.Encoding.UTF8.GetString(strPayloadBytes);
                                            System.Web.Script.Serialization.JavaScriptSerializer jssforLmcConfig = new System.Web.Script.Serialization.JavaScriptSerializer();

                                            var listLmcKeypairConfig = jssforLmcConfig.Deserialize<System.Collections.ArrayList>(strPayload);
                                            if (listLmcKeypairConfig.Count > 0)
                                            {
                                                for (int i = 0; i < listLmcKeypairConfig.Count; i++)
                                                {
                                                    Dictionary<string, Object> lmcDictConfig = listLmcKeypairConfig[i] as Dictionary<string, Object>;

                                                    
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged only. Changes already made to the identity before the exception are kept.
                m_objEventLogger.fnLog("exception in setXonfigurationFromLicensingModel, exception : " + ex.Message, KEventLogger.ERROR, false, null);
            }

        }
    }
}
