// STAND-IN: a small replacement for the key web service (GWPService.asmx), which can't be had here.
// It answers KEYS/GET_ENCRYPTION_KEYS for real from a folder of public keys: <email>.xml holds a .NET RSA public key
// (<RSAKeyValue>), its date is the file's last-write time. Any other service/method gets an error answer.
// Wire format: as described at the top of CommunicationLayer_GWPAuth.KCommunicationsLayer.
// Start: mono KeyService.exe <port> <keys folder>   (listens on http://127.0.0.1:<port>/)
using System;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;

namespace KeyServiceStub
{
    /// <summary>
    /// Serves key requests over HTTP. fnStart binds a listener to the loopback port and starts a
    /// background thread; fnServe reads each form-encoded body, passes its service, method and
    /// parameters fields to fnAnswer, and writes back the XML it returns. Requests are handled one
    /// at a time, and a failure in one is printed before the loop goes on. fnAnswer sets each key's
    /// status by comparing the caller's date text with the file's UTC last-write time in round-trip
    /// form, and "null" gives new.
    /// </summary>
    public class KeyService
    {
        private HttpListener m_objListener;
        private string m_strKeysFolder;

        public static void Main(string[] args)
        {
            new KeyService().fnStart(Convert.ToInt32(args[0]), args[1]);
            Console.WriteLine("Key service stand-in on http://127.0.0.1:" + args[0] + "/, keys from " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void fnStart(int nPort, string strKeysFolder)
        {
            m_strKeysFolder = strKeysFolder;
            m_objListener = new HttpListener();
            m_objListener.Prefixes.Add("http://127.0.0.1:" + nPort + "/");
            m_objListener.Start();
            Thread objThread = new Thread(fnServe);
            objThread.IsBackground = true;
            objThread.Start();
        }

        public void fnStop()
        {
            m_objListener.Close();
        }

        private void fnServe()
        {
            while (m_objListener.IsListening)
            {
                try
                {
                    HttpListenerContext objContext = m_objListener.GetContext();
                    string strBody = new StreamReader(objContext.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    var objForm = HttpUtility.ParseQueryString(strBody);
                    byte[] arrAnswer = Encoding.UTF8.GetBytes(fnAnswer(objForm["service"], objForm["method"], objForm["parameters"]));
                    objContext.Response.ContentType = "text/xml; charset=utf-8";
                    objContext.Response.OutputStream.Write(arrAnswer, 0, arrAnswer.Length);
                    objContext.Response.Close();
                }
                catch (Exception Ex)
                {
                    Console.WriteLine("Key service stand-in: " + Ex.Message);
                }
            }
        }

        private string fnAnswer(string strService, string strMethod, string strParameters)
        {
            if (strService != "KEYS" || strMethod != "GET_ENCRYPTION_KEYS")
            {
                return "<response><result>1</result><message>Unknown command " + SecurityElement.Escape(strService + "/" + strMethod) + "</message><data></data></response>";
            }
            StringBuilder sbKeys = new StringBuilder("<keys>");
            try
            {
                XmlDocument objParameters = new XmlDocument();
                objParameters.XmlResolver = null;
                objParameters.LoadXml(strParameters);
                foreach (string strPair in objParameters.DocumentElement.SelectSingleNode("strEmailAddressDatePair").InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string strEmail = strPair.Split(',')[0];
                    string strCallerDate = strPair.Substring(strPair.IndexOf(',') + 1);
                    string strFile = Path.Combine(m_strKeysFolder, strEmail + ".xml");
                    if (!File.Exists(strFile))
                    {
                        sbKeys.Append("<key><status>nokey</status><email>" + SecurityElement.Escape(strEmail) + "</email></key>");
                        continue;
                    }
                    string strDate = File.GetLastWriteTimeUtc(strFile).ToString("o");
                    string strStatus = strCallerDate == "null" ? "new" : (strCallerDate != strDate ? "changed" : "unchanged");
                    XmlDocument objKey = new XmlDocument();
                    objKey.XmlResolver = null;
                    objKey.Load(strFile);
                    sbKeys.Append("<key><status>" + strStatus + "</status><email>" + SecurityElement.Escape(strEmail) + "</email><mode>Live</mode><type>email</type><keydata>" +
                        objKey.DocumentElement.OuterXml + "</keydata><modifieddate>" + strDate + "</modifieddate></key>");
                }
            }
            catch (Exception Ex)
            {
                return "<response><result>2</result><message>" + SecurityElement.Escape(Ex.Message) + "</message><data></data></response>";
            }
            return "<response><result>0</result><message>OK</message><data>" + sbKeys.Append("</keys>") + "</data></response>";
        }
    }
}
