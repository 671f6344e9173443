/*
 * End-to-end tests of the record service, run once as a process under mono-service and ended by
 * SIGTERM, and otherwise in this process through StartThread and Stop. They use the databases made
 * by fnCreateDatabases, the settings file written by fnWriteSettings and the log read by
 * fnReadLog. They wait on log lines or row counts with fnWaitFor.
 */
using System;
using System.Diagnostics;
using System.IO;
using KSecure;
using Xunit;
using static EvreLor.Tests.TestEnvironment;

namespace EvreLor.Tests
{
    public class ServiceTests
    {
        private static Process fnStartMonoService()
        {
            // -l names the lock file and -d the working folder, so the service runs in
            // strBasePath, where the settings file is written.
            ProcessStartInfo objInfo = new ProcessStartInfo("mono-service", "--no-daemon -l:" + Path.Combine(strBasePath, "EvreLor.lock") + " -d:" + strBasePath + " EvreLor.exe");
            objInfo.UseShellExecute = false;
            // MONO_IOMAP=all lets Mono resolve paths regardless of letter case and backslashes.
            objInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            // A lock file left behind by a killed run would keep mono-service from starting again.
            File.Delete(Path.Combine(strBasePath, "EvreLor.lock"));
            return Process.Start(objInfo);
        }

        // Jobs 1, 2, 4, 5, 6, 7: the service as mono-service runs it.
        [Fact]
        public void MonoService_secures_the_records_of_its_sfkey_for_both_key_holders_and_ends_on_SIGTERM()
        {
            fnReset();
            fnCreateDatabases();
            string strAliceKey = fnAddKeyHolder("alice@example.com");
            string strBobKey = fnAddKeyHolder("bob@example.com");
            // Three records: an ordinary one and one already set to Error under sf1, plus one
            // under sf2, which the service, set to sf1, must leave alone.
            fnExecute(SOURCE_DB, "INSERT INTO UBOSFRecords (SFKey, GivenName, FamilyName, Amendment, QuatefenStatus) VALUES " +
                "('sf1', 'Jane', 'Doe', 'A-001', NULL), ('sf1', 'Bad', 'Row', 'A-002', 'Error'), ('sf2', 'Other', 'Key', 'A-003', NULL)");

            // no EvreLor.dat yet: an error line, the service stays up
            Process objService = fnStartMonoService();
            Assert.True(fnWaitFor(() => fnReadLog().Contains("Error  Failed to get configurations"), 30));
            Assert.False(objService.HasExited);
            objService.Kill();
            objService.WaitForExit();

            fnWriteSettings(SOURCE_DB, 1);
            objService = fnStartMonoService();
            // Both sf1 records marked processed shows the round has finished.
            Assert.True(fnWaitFor(() => Convert.ToInt32(fnExecute(SOURCE_DB, "SELECT count(*) FROM UBOSFRecords WHERE QuatefenProcessed")) == 2, 60));
            Process.Start("kill", "-TERM " + objService.Id).WaitForExit();
            Assert.True(objService.WaitForExit(15000));

            Assert.Contains("Service Started", fnReadLog());
            // Expected in ID order: the ordinary record Secured, the Error record still Error, the
            // sf2 record without status, each followed by a comma.
            Assert.Equal("Secured,Error,,", fnExecute(SOURCE_DB, "SELECT string_agg(coalesce(QuatefenStatus, '') || ',', '' ORDER BY ID) FROM UBOSFRecords"));
            Assert.Equal(1L, fnExecute(DEST_DB, "SELECT count(*) FROM UBOSecuredData"));
            // The secured row holds given and family name joined by a space, with the amendment
            // stored in SFID.
            Assert.Equal("Jane Doe|A-001", fnExecute(DEST_DB, "SELECT Name || '|' || SFID FROM UBOSecuredData"));
            string strSecured = (string)fnExecute(DEST_DB, "SELECT SecuredData FROM UBOSecuredData");
            // Each holder opens the same envelope with its own private key, while the name never
            // appears in it in clear.
            Assert.Contains("<givenname>Jane</givenname>", fnOpenSecuredData(strSecured, "alice@example.com", strAliceKey));
            Assert.Contains("<amendment>A-001</amendment>", fnOpenSecuredData(strSecured, "bob@example.com", strBobKey));
            Assert.DoesNotContain("Jane", strSecured);
        }

        // Job 7 and the loop's error path: a database that can't be reached.
        [Fact]
        public void Unreachable_database_is_logged_the_loop_goes_on_and_Stop_ends_it()
        {
            fnReset();
            // This database does not exist, so each round fails while reading configurations.
            fnWriteSettings("no_such_database", 1);
            EvreLor objService = new EvreLor();
            objService.StartThread();
            // Two error lines show the loop went on after the first failure.
            Assert.True(fnWaitFor(() => fnCount(fnReadLog(), "Error  Failed to get configurations") >= 2, 30));
            objService.Stop();
            // The first pause lets a round already under way finish. An unchanged line count over
            // the second pause shows no round started after Stop.
            System.Threading.Thread.Sleep(2500);
            int nLines = fnReadLog().Split('\n').Length;
            System.Threading.Thread.Sleep(2500);
            Assert.Equal(nLines, fnReadLog().Split('\n').Length);
        }

        // The loop's error paths once it runs: a record the destination can't take and configurations gone from
        // the source are logged as errors, the record is left for the next round, and the loop keeps its pace.
        [Fact]
        public void Errors_after_the_start_are_logged_and_the_loop_keeps_its_pace()
        {
            fnReset();
            fnCreateDatabases();
            // the keys already in the store: in this test host the in-process service can't read service_url
            Asymm objStore = new Asymm();
            foreach (string strEmail in new string[] { "alice@example.com", "bob@example.com" })
            {
                objStore.fnAddPublicKey(strEmail, objStore.fnAddTimeStamptToKeyXML(fnPublicHalf(fnAddKeyHolder(strEmail)), "d1", "Live", ""), strBasePath);
            }
            fnExecute(SOURCE_DB, "INSERT INTO UBOSFRecords (SFKey, GivenName, FamilyName, Amendment) VALUES ('sf1', 'Jane', 'Doe', 'A-001')");
            // With the destination table dropped the insert fails, so the record is never marked
            // processed.
            fnExecute(DEST_DB, "DROP TABLE UBOSecuredData");
            fnWriteSettings(SOURCE_DB, 1);
            EvreLor objService = new EvreLor();
            objService.StartThread();
            try
            {
                Assert.True(fnWaitFor(() => fnReadLog().Contains("Error  Failed to update records in DB"), 30));
                Assert.Equal(0L, fnExecute(SOURCE_DB, "SELECT count(*) FROM UBOSFRecords WHERE QuatefenProcessed"));

                fnExecute(SOURCE_DB, "DELETE FROM UBOConfigurations");
                Assert.True(fnWaitFor(() => fnReadLog().Contains("Error  Failed to get configurations"), 30));
                int nRounds = fnCount(fnReadLog(), "Getting configurarions");
                System.Threading.Thread.Sleep(3000);
                // With frequency 1 the test expects one to six new rounds in 3 seconds, so errors
                // neither stop the loop nor make it spin.
                Assert.InRange(fnCount(fnReadLog(), "Getting configurarions") - nRounds, 1, 6);
            }
            finally
            {
                objService.Stop();
                // Gives the loop time to end before the test returns.
                System.Threading.Thread.Sleep(1500);
            }
        }

        // Jobs 3 and 2.
        [Fact]
        public void Settings_are_written_encrypted_and_read_back()
        {
            fnReset();
            // The second argument becomes nFrequency, read back below as 7.
            fnWriteSettings(SOURCE_DB, 7);
            string strOnDisk = File.ReadAllText(Path.Combine(strBasePath, "EvreLor.dat"));
            // The settings file must not show the database name in clear.
            Assert.DoesNotContain(SOURCE_DB, strOnDisk);
            VaultServiceConfig objConfig = new VaultServiceConfig();
            Assert.True(objConfig.LoadConfigurations());
            Assert.Equal(new object[] { "127.0.0.1", SOURCE_DB, "evrelor", "evrelor", DEST_DB, "sf1", 7 },
                new object[] { objConfig.strSourceServer, objConfig.strSourceDB, objConfig.strSourceUsername, objConfig.strDestPassword, objConfig.strDestDB, objConfig.strSFKey, objConfig.nFrequency });
        }
    }
}
