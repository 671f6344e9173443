using System;
using System.IO;
using KSecure;
using Xunit;
using static EvreLor.Tests.TestEnvironment;

namespace EvreLor.Tests
{
    public class KeyTests
    {
        private static IdentityManager fnNewIdentityManager()
        {
            IdentityManager objIdMgr = new IdentityManager();
            // Logs go to the shared test log file so that tests can read error lines back with
            // fnReadLog.
            objIdMgr.m_objEventLogger = new KEventLogger(strLogFile);
            objIdMgr.m_objEventLogger.FileSizeInKb = 2048;
            objIdMgr.m_strGWPWebServiceURL = strServiceUrl;
            return objIdMgr;
        }

        private static string fnStoredKey(string strEmail)
        {
            PublicIdentity objIdentity = new Asymm().fnGetPublicIdentity(strEmail, strBasePath);
            // Null means the store holds no key for the address; the tests rely on this to check
            // deletion and domain lookup.
            return objIdentity == null ? null : objIdentity.m_strKey;
        }

        // Job 5: new keys stored, a changed key replaced, a key the service no longer has deleted.
        [Fact]
        public void Key_refresh_stores_new_replaces_changed_and_deletes_nokey()
        {
            fnReset();
            string strAliceKey = fnAddKeyHolder("alice@example.com");
            string strBobKey = fnAddKeyHolder("bob@example.com");
            string[] arrUsers = new string[] { "alice@example.com", "bob@example.com", "admin@example.com" };
            string strRegistered = "", strNonRegistered = "";
            Assert.True(fnNewIdentityManager().fnSeperateRecipients(arrUsers, ref strRegistered, ref strNonRegistered));
            Assert.Equal(fnPublicHalf(strAliceKey), fnStoredKey("alice@example.com"));
            Assert.Equal(fnPublicHalf(strBobKey), fnStoredKey("bob@example.com"));
            // This address has no key file, so it lands in the non-registered list, where each
            // address is followed by a semicolon.
            Assert.Equal("admin@example.com;", strNonRegistered);

            string strNewAliceKey = fnAddKeyHolder("alice@example.com");
            File.SetLastWriteTimeUtc(Path.Combine(strStandInKeys, "alice@example.com.xml"), DateTime.UtcNow.AddMinutes(1));
            File.Delete(Path.Combine(strStandInKeys, "bob@example.com.xml"));
            Assert.True(fnNewIdentityManager().fnSeperateRecipients(arrUsers, ref strRegistered, ref strNonRegistered));
            Assert.Equal(fnPublicHalf(strNewAliceKey), fnStoredKey("alice@example.com"));
            Assert.Null(fnStoredKey("bob@example.com"));
        }

        // The key service unreachable: logged; only all keys at hand let the caller go on.
        [Fact]
        public void Unreachable_key_service_is_logged_and_fails_unless_all_keys_are_stored()
        {
            fnReset();
            fnAddKeyHolder("alice@example.com");
            string strRegistered = "", strNonRegistered = "";
            Assert.True(fnNewIdentityManager().fnSeperateRecipients(new string[] { "alice@example.com" }, ref strRegistered, ref strNonRegistered));

            IdentityManager objIdMgr = fnNewIdentityManager();
            // Points the manager at a local port where nothing is expected to listen, so every
            // request to the key service fails.
            objIdMgr.m_strGWPWebServiceURL = "http://127.0.0.1:9/GWPService.asmx";
            Assert.True(objIdMgr.fnSeperateRecipients(new string[] { "alice@example.com" }, ref strRegistered, ref strNonRegistered));
            // The first address was stored in the round above, so that call succeeds without the
            // service. Adding an address with no stored key makes the call fail and log the error.
            Assert.False(objIdMgr.fnSeperateRecipients(new string[] { "alice@example.com", "bob@example.com" }, ref strRegistered, ref strNonRegistered));
            Assert.Contains("Error  Failed to get encryption key", fnReadLog());
        }

        // A key of type domain is stored under the domain and serves its addresses.
        [Fact]
        public void Stored_domain_key_serves_its_addresses()
        {
            fnReset();
            Asymm objStore = new Asymm();
            // The key is stored under the domain name alone. Any address in that domain finds it;
            // an address in another domain does not.
            objStore.fnAddPublicKey("example.org", objStore.fnAddTimeStamptToKeyXML("<RSAKeyValue><Modulus>AQ==</Modulus></RSAKeyValue>", "d1", "Live", ""), strBasePath);
            Assert.Equal("<RSAKeyValue><Modulus>AQ==</Modulus></RSAKeyValue>", fnStoredKey("carol@example.org"));
            Assert.Null(fnStoredKey("carol@example.net"));
        }
    }
}
