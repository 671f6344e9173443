/*
 * Collects name/value pairs in insertion order and writes them out as one flat XML string under a
 * root element chosen by the caller.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Text;

namespace EvreLor
{
    /// <summary>
    /// Builds the parameters of a key service request: "<root><name>value</name>...</root>", values escaped.
    /// </summary>
    public class KParameterXmlGenerator
    {
        /// <summary>
        /// Duplicates are kept, so adding the same name twice writes two elements.
        /// </summary>
        private List<KeyValuePair<string, string>> m_lstParameters = new List<KeyValuePair<string, string>>();

        public void fnAddParameter(string strName, string strValue)
        {
            try
            {
                m_lstParameters.Add(new KeyValuePair<string, string>(strName, strValue));
            }
            catch (Exception Ex)
            {
                KEventLogger.LogEventStatic("Exception in fnAddParameter, exception = " + Ex.Message, KEventLogger.ERROR);
            }
        }

        public string fnGetXml(string strRoot)
        {
            StringBuilder sbXml = new StringBuilder();
            try
            {
                sbXml.Append("<" + strRoot + ">");
                foreach (KeyValuePair<string, string> objParameter in m_lstParameters)
                {
                    // Only values are escaped; names and the root go in as given and must already
                    // be valid element names. With root "root" and the pair ("id", "a<b"), the
                    // result is "<root><id>a&lt;b</id></root>".
                    sbXml.Append("<" + objParameter.Key + ">" + SecurityElement.Escape(objParameter.Value) + "</" + objParameter.Key + ">");
                }
                sbXml.Append("</" + strRoot + ">");
            }
            catch (Exception Ex)
            {
                // On an exception, whatever text was built so far is returned.
                KEventLogger.LogEventStatic("Exception in fnGetXml, exception = " + Ex.Message, KEventLogger.ERROR);
            }
            return sbXml.ToString();
        }
    }
}
