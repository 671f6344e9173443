/*
 * Sends one command to the key web service as a synchronous HTTP POST and turns the XML reply into
 * a KCommEventArgs. Callers set the public fields first (URL, proxy, TLS flag, log folder,
 * timeout) and then call fnExecuteCommand_Sync_GWP. That method logs the request, sends the form
 * body, reads the whole reply, logs it and picks out the result, message and data. Failures are
 * caught and returned as a false result that carries the exception message. Logging goes through
 * one static KEventLogger that every instance shares.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Xml;
using EvreLor;

namespace CommunicationLayer_GWPAuth
{
    /// <summary>
    /// Holds the outcome of one service call; until it is filled in, it reads as a failure with
    /// empty data and an empty message.
    /// </summary>
    public class KCommEventArgs : EventArgs
    {
        public bool m_bResult = false;
        public string m_strResultData = "";
        public string m_strMessage = "";
    }

    /// <summary>
    /// Calls the key web service (GWPService.asmx).
    /// Request: an HTTP POST to GWPWebServiceURL, form fields service, method and parameters (the parameters XML).
    /// Answer: "<response><result>0</result><message>text</message><data>...</data></response>"; result 0 is success and
    /// the data element's inner XML is the result, any other result is the server's error code and message its text.
    /// </summary>
    public class KCommunicationsLayer
    {
        /// <summary>
        /// Shared by all instances; fnLog creates it again whenever the computed log file path
        /// differs from the one it was built for.
        /// </summary>
        private static KEventLogger m_objCommLogger = null;

        public string GWPWebServiceURL = "";
        public string ProxyUrl = "";
        public string ProxyBypassList = "";
        public bool UseTLS12 = true;
        public string LogPath = "";
        /// <summary>
        /// HttpWebRequest reads this in milliseconds, so the default allows 100 seconds.
        /// </summary>
        public int NTimeOut = 100000;

        public KCommEventArgs fnExecuteCommand_Sync_GWP(string strService, string strMethod, string strParameters, bool bHideRequest = false)
        {
            KCommEventArgs objArgs = new KCommEventArgs();
            try
            {
                // bHideRequest only leaves the parameters out of this line; the answer is logged
                // below either way.
                fnLog("Request " + strService + "/" + strMethod + " to " + GWPWebServiceURL + (bHideRequest ? "" : ", parameters = " + strParameters));
                if (UseTLS12)
                {
                    // Adds TLS 1.2 to the process-wide protocol set without removing the others,
                    // and the change stays for every later request in the process.
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                }
                HttpWebRequest objRequest = (HttpWebRequest)WebRequest.Create(GWPWebServiceURL);
                objRequest.Method = "POST";
                objRequest.ContentType = "application/x-www-form-urlencoded";
                objRequest.Timeout = NTimeOut;
                if (!string.IsNullOrEmpty(ProxyUrl))
                {
                    // Bypass entries may be separated by ';' or ',', and empty entries are
                    // dropped; the true argument skips the proxy for local addresses.
                    objRequest.Proxy = new WebProxy(ProxyUrl, true, string.IsNullOrEmpty(ProxyBypassList) ? new string[0] : ProxyBypassList.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries));
                }
                byte[] arrBody = Encoding.UTF8.GetBytes("service=" + HttpUtility.UrlEncode(strService) + "&method=" + HttpUtility.UrlEncode(strMethod) + "&parameters=" + HttpUtility.UrlEncode(strParameters));
                using (Stream objStream = objRequest.GetRequestStream())
                {
                    objStream.Write(arrBody, 0, arrBody.Length);
                }
                string strAnswer = "";
                using (HttpWebResponse objResponse = (HttpWebResponse)objRequest.GetResponse())
                {
                    using (StreamReader objReader = new StreamReader(objResponse.GetResponseStream(), Encoding.UTF8))
                    {
                        strAnswer = objReader.ReadToEnd();
                    }
                }
                fnLog("Answer " + strService + "/" + strMethod + " = " + strAnswer);
                XmlDocument objXmlDoc = new XmlDocument();
                // With no resolver, external entities or DTD references in the reply are not
                // fetched.
                objXmlDoc.XmlResolver = null;
                objXmlDoc.LoadXml(strAnswer);
                // If the reply lacks result, message or data, SelectSingleNode returns null and
                // the property access throws, which the catch turns into a failure.
                string strResult = objXmlDoc.SelectSingleNode("/response/result").InnerText;
                objArgs.m_strMessage = objXmlDoc.SelectSingleNode("/response/message").InnerText;
                objArgs.m_bResult = strResult.Equals("0");
                // Only the exact text "0" counts as success; a reply whose result is 17 gives
                // m_bResult false and m_strResultData "17".
                objArgs.m_strResultData = objArgs.m_bResult ? objXmlDoc.SelectSingleNode("/response/data").InnerXml : strResult;
            }
            catch (Exception Ex)
            {
                objArgs.m_bResult = false;
                objArgs.m_strResultData = "";
                objArgs.m_strMessage = Ex.Message;
                fnLog("Failed " + strService + "/" + strMethod + ", exception = " + Ex.Message);
            }
            return objArgs;
        }

        private void fnLog(string strMessage)
        {
            try
            {
                // The lock only guards creating the shared logger; the write below runs outside
                // it.
                lock (KEventLogger.m_toLock)
                {
                    // Trailing backslashes are trimmed, so "C:\Logs\" and "C:\Logs" both give
                    // "C:\Logs\Communication.log"; an empty LogPath gives "\Communication.log".
                    string strLogFile = LogPath.TrimEnd(new char[] { '\\' }) + "\\" + "Communication.log";
                    if (m_objCommLogger == null || !m_objCommLogger.LogFilePath.Equals(strLogFile))
                    {
                        m_objCommLogger = new KEventLogger(strLogFile);
                        m_objCommLogger.FileSizeInKb = 2048;
                        m_objCommLogger.NoOfBackups = 4;
                    }
                }
                m_objCommLogger.fnLog(strMessage, KEventLogger.INFORMATION, false, null);
            }
            catch (Exception Ex)
            {
                KEventLogger.LogEventStatic("Exception in KCommunicationsLayer.fnLog, exception = " + Ex.Message, KEventLogger.ERROR);
            }
        }
    }
}
