using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using KeyServiceStub;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvreLor.Tests
{
    // What the tests share: the service's base path (this folder), fresh test databases, the settings file,
    // the key service stand-in on the port of App.config's service_url, and key holders' key pairs.
    internal static class TestEnvironment
    {
        public const string SOURCE_DB = "evrelor_test_source";
        public const string DEST_DB = "evrelor_test_dest";
        /// <summary>
        /// Set once when the class initializes, so every path below shares the same base folder.
        /// </summary>
        public static readonly string strBasePath = Utility.fnGetAppBasePath();
        public static readonly string strLogFile = Path.Combine(strBasePath, Constants.LOGS, Constants.LOG_FILE);
        public static readonly string strStandInKeys = Path.Combine(strBasePath, "StandInKeys");
        // read once: in Mono's test host appSettings read empty after the first web request
        public static readonly string strServiceUrl = ConfigurationManager.AppSettings["service_url"];
        private static KeyService m_objKeyService;

        public static void fnReset()
        {
            foreach (string strDir in new string[] { Path.Combine(strBasePath, Constants.LOGS), Path.Combine(strBasePath, "PublicKeys"), strStandInKeys })
            {
                if (Directory.Exists(strDir))
                {
                    Directory.Delete(strDir, true);
                }
            }
            // File.Delete does not throw when the file is already gone, so a first run with no
            // data file still passes.
            File.Delete(Path.Combine(strBasePath, "EvreLor.dat"));
            Directory.CreateDirectory(strStandInKeys);
            if (m_objKeyService == null)
            {
                m_objKeyService = new KeyService();
                m_objKeyService.fnStart(new Uri(strServiceUrl).Port, strStandInKeys);
            }
        }

        public static void fnWriteSettings(string strSourceDB, int nFrequency)
        {
            VaultServiceConfig objConfig = new VaultServiceConfig();
            // Source and destination share the same local server and credentials; only the
            // database names differ.
            objConfig.strSourceServer = objConfig.strDestServer = "127.0.0.1";
            objConfig.strSourceUsername = objConfig.strDestUsername = "evrelor";
            objConfig.strSourcePassword = objConfig.strDestPassword = "evrelor";
            // The caller picks the source database, while the destination is always DEST_DB.
            objConfig.strSourceDB = strSourceDB;
            objConfig.strDestDB = DEST_DB;
            objConfig.strSFKey = "sf1";
            objConfig.nFrequency = nFrequency;
            objConfig.SaveConfigurations();
        }

        // Both test databases made afresh from the shipped schema, with alice and bob as key holders.
        public static void fnCreateDatabases()
        {
            // Pooled connections to the test databases would otherwise be cut off by the forced
            // drop below.
            NpgsqlConnection.ClearAllPools();
            foreach (string strDB in new string[] { SOURCE_DB, DEST_DB })
            {
                // Runs against the postgres database, because a database cannot be dropped over a
                // connection to itself.
                fnExecute("postgres", "DROP DATABASE IF EXISTS " + strDB + " WITH (FORCE)");
                fnExecute("postgres", "CREATE DATABASE " + strDB);
                fnExecute(strDB, File.ReadAllText(Path.Combine(strBasePath, "UBODataManager", "UBOSchema.sql")));
            }
            // Only the source database gets this configuration row.
            fnExecute(SOURCE_DB, "INSERT INTO UBOConfigurations VALUES ('alice@example.com', 'bob@example.com', 'admin@example.com')");
        }

        public static object fnExecute(string strDB, string strSql)
        {
            using (NpgsqlConnection objCon = new NpgsqlConnection("Host=127.0.0.1;Username=evrelor;Password=evrelor;Database=" + strDB))
            {
                objCon.Open();
                using (NpgsqlCommand objCmd = new NpgsqlCommand(strSql, objCon))
                {
                    // Runs the whole text, including a multi-statement schema script, and returns
                    // the first column of the first row, or null when there is no row.
                    return objCmd.ExecuteScalar();
                }
            }
        }

        // A key pair for a key holder: the public half to the stand-in's folder, the private half returned.
        public static string fnAddKeyHolder(string strEmail)
        {
            using (RSACryptoServiceProvider objRsa = new RSACryptoServiceProvider(2048))
            {
                File.WriteAllText(Path.Combine(strStandInKeys, strEmail + ".xml"), objRsa.ToXmlString(false));
                return objRsa.ToXmlString(true);
            }
        }

        public static string fnPublicHalf(string strPrivateKey)
        {
            using (RSACryptoServiceProvider objRsa = new RSACryptoServiceProvider())
            {
                // Loading the private XML and exporting with false yields the matching public
                // half.
                objRsa.FromXmlString(strPrivateKey);
                return objRsa.ToXmlString(false);
            }
        }

        // Opens a secured record as a key holder: private key -> passphrase -> the record.
        public static string fnOpenSecuredData(string strSecuredData, string strEmail, string strPrivateKey)
        {
            System.Xml.XmlDocument objDoc = new System.Xml.XmlDocument();
            objDoc.LoadXml(strSecuredData);
            using (RSACryptoServiceProvider objRsa = new RSACryptoServiceProvider())
            {
                objRsa.FromXmlString(strPrivateKey);
                // The holder node with the given email holds the Base64 passphrase encrypted for
                // that holder, and true selects OAEP padding.
                string strPass = Encoding.UTF8.GetString(objRsa.Decrypt(Convert.FromBase64String(objDoc.SelectSingleNode("/secured/holder[@email='" + strEmail + "']").InnerText), true));
                string strRecord = "";
                KSecure.SymmIOS.Decrypt(objDoc.SelectSingleNode("/secured/data").InnerText, strPass, ref strRecord);
                return strRecord;
            }
        }

        public static string fnReadLog()
        {
            if (!File.Exists(strLogFile))
            {
                return "";
            }
            // FileShare.ReadWrite lets the read open the log even while another handle has it open
            // for writing.
            using (StreamReader objReader = new StreamReader(new FileStream(strLogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return objReader.ReadToEnd();
            }
        }

        public static bool fnWaitFor(Func<bool> fnCondition, int nSeconds)
        {
            Stopwatch objWatch = Stopwatch.StartNew();
            // The condition is checked before any sleep, so a condition that already holds returns
            // true at once.
            while (!fnCondition())
            {
                // False is returned only after more than nSeconds have passed with the condition
                // still false; the wait can run over by about one 200 ms sleep.
                if (objWatch.Elapsed.TotalSeconds > nSeconds)
                {
                    return false;
                }
                Thread.Sleep(200);
            }
            return true;
        }

        public static int fnCount(string strText, string strPart)
        {
            // Counts non-overlapping matches. For example, "abcab" with "ab" gives (5 - 1) / 2 =
            // 2. strPart must be non-empty.
            return (strText.Length - strText.Replace(strPart, "").Length) / strPart.Length;
        }
    }
}
