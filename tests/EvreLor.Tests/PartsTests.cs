/*
 * Tests two parts without a running service: the event logger rolling into numbered backup files,
 * and the identity record's XML round trip through fnGetData and fnSetData, including fields that
 * hold markup characters.
 */
using System.IO;
using System.Text.RegularExpressions;
using KSecure;
using Xunit;
using static EvreLor.Tests.TestEnvironment;

namespace EvreLor.Tests
{
    public class PartsTests
    {
        // Job 8: past FileSizeInKb the log rolls into Backup files, NoOfBackups of them kept, the newest last.
        [Fact]
        public void Log_rolls_into_at_most_NoOfBackups_backups()
        {
            fnReset();
            Directory.CreateDirectory(Path.GetDirectoryName(strLogFile));
            KEventLogger objLogger = new KEventLogger(strLogFile);
            objLogger.FileSizeInKb = 1;
            objLogger.NoOfBackups = 4;
            // Each line is 66 to 68 characters before anything the logger adds, so 120 lines make
            // roughly 8 KB. That is more than a 1 KB live file plus four 1 KB backups can hold.
            for (int i = 0; i < 120; i++)
            {
                objLogger.fnLog("line " + i + new string('x', 60), KEventLogger.INFORMATION, false, null);
            }
            Assert.True(File.Exists(strLogFile + "Backup4.txt"));
            Assert.False(File.Exists(strLogFile + "Backup5.txt"));
            // The newest line is in the live log or, if the last write rolled it over, in Backup4,
            // since backups are numbered oldest first.
            Assert.Contains("line 119", File.ReadAllText(strLogFile + "Backup4.txt") + fnReadLog());
            Assert.DoesNotContain("line 0x", File.ReadAllText(strLogFile + "Backup1.txt"));
        }

        // Job 10: every field back after fnGetData/fnSetData, the html templates not in plain text.
        [Fact]
        public void Identity_record_round_trips_every_field()
        {
            KSecuredEmail objIdentity = new KSecuredEmail();
            objIdentity.EmailId = "alice@example.com";
            objIdentity.Username = "alice";
            objIdentity.UserPass = "secret";
            // Keys and the old key are given as Symm text under the same password as UserPass. The
            // final assertion expects their plain values back from the copy.
            objIdentity.Keys = Symm.Encrypt("<RSAKeyValue/>", "secret");
            objIdentity.PublicKey = "<RSAKeyValue><Modulus>AQ==</Modulus></RSAKeyValue>";
            objIdentity.ValidFrom = "2026-01-01";
            objIdentity.ValidTo = "2027-01-01";
            objIdentity.Mode = "Live";
            objIdentity.Status = "Active";
            objIdentity.CreatedOn = "2025-12-31";
            objIdentity.ConfigXML = "<c>1</c>";
            objIdentity.ResellerId = 7;
            objIdentity.ResellerImage = "r.png";
            objIdentity.AllowNotifications = objIdentity.AuthenticateWhileSending = objIdentity.forceEncryption = true;
            objIdentity.geofenceEnabled = objIdentity.apply_sender_domain_policy = objIdentity.protect_attachments = true;
            objIdentity.allow_valid_from = objIdentity.allow_recall = true;
            objIdentity.autoUpdate = false;
            // Ampersands and angle brackets here, in sp_prompt and in the S/MIME subject, check
            // that the XML escapes and restores them.
            objIdentity.AccountName = "Smith & Sons <UK>";
            objIdentity.ReasonForNotRegistered = 3;
            objIdentity.TimeoutInMins = 15;
            objIdentity.ServiceEndPoint = "http://127.0.0.1/x";
            objIdentity.KeyType = 2;
            objIdentity.total_space = 1024;
            objIdentity.region = "eu";
            objIdentity.bucket = "b";
            objIdentity.awslid = "id";
            objIdentity.awsp = "p";
            objIdentity.store_email_to_gss_folder = "folder";
            objIdentity.acceptance_reference = "ref1";
            objIdentity.htmlBody = "<p>Body</p>";
            objIdentity.geofencedEmail = "geo@example.com";
            objIdentity.geofencedHtmlTemplate = "<p>Geofenced</p>";
            objIdentity.strPrivateGssKeyValueRef = "gss";
            objIdentity.gss_upload_mode = "local";
            objIdentity.sp_prompt = "prompt <b>";
            objIdentity.strLicensingInfo = "<model>Live</model>";
            objIdentity.fnAddOldKey(Symm.Encrypt("old1", "secret"));
            objIdentity.SMIMEKeys.Add(new KSMimeKey { SerialNo = "1", Subject = "CN=a, O=A&B", B64Data = "AA==" });

            string strXml = objIdentity.fnGetData();
            // The html templates must not appear in clear in the XML.
            Assert.DoesNotContain("Body", strXml);
            Assert.DoesNotContain("Geofenced", strXml);
            KSecuredEmail objBack = new KSecuredEmail();
            Assert.True(objBack.fnSetData(strXml));
            // fnSetData receives only the XML, so the password is set on the copy before it is
            // read or serialised again.
            objBack.UserPass = "secret";
            // Matches the two template elements only when their content has no '<', which holds
            // because they are not stored as markup. Both sides drop them so the comparison
            // ignores how they are encoded; their decoded values are checked next.
            string strTemplates = "<(html_body|geofenced_html)>[^<]*</\\1>";
            Assert.Equal(Regex.Replace(strXml, strTemplates, ""), Regex.Replace(objBack.fnGetData(), strTemplates, ""));
            Assert.Equal(new object[] { "<RSAKeyValue/>", "<p>Body</p>", "<p>Geofenced</p>", "old1", "CN=a, O=A&B" },
                new object[] { objBack.Keys, objBack.htmlBody, objBack.geofencedHtmlTemplate, objBack.fnGetOldKeyAt(0), objBack.SMIMEKeys[0].Subject });
        }
    }
}
