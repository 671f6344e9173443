/*
 * Runs as a Windows service whose worker thread repeatedly secures records held in a database. On
 * each pass it reloads service settings and builds source and destination connection strings. It
 * then fetches the configured user identities, makes sure their public identities are available
 * locally, and asks for a secure configuration using their keys and email addresses. Only when
 * that succeeds does it secure each unprocessed record and write the result back. The logger, the
 * identity manager and the last seen configuration persist across passes, and OnStop only raises a
 * flag that the loop reads at the top of each pass.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Threading;
using UBODataManager;

namespace EvreLor
{
    public partial class EvreLor : ServiceBase
    {
        /// <summary>
        /// Created in Start and handed to idMgr there, so both log to the same file; it stays null
        /// until Start runs.
        /// </summary>
        private KEventLogger m_objEventLogger;
        /// <summary>
        /// Rebuilt on every pass from freshly loaded settings; fnSecureFunction uses whichever
        /// instance the current pass created.
        /// </summary>
        private DataManager uboDBMgr;
        /// <summary>
        /// Identities from an earlier pass, kept so a change in the fetched configuration can be
        /// detected and trigger a key reload.
        /// </summary>
        private UBOconfigurations objConfig;
        private Thread m_ServiceThread = null;
        private IdentityManager idMgr = new IdentityManager();
        /// <summary>
        /// Set by OnStop on the service control thread and read by the worker loop.
        /// </summary>
        private bool bStopService = false;

        public EvreLor()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Polling runs on a separate thread, so OnStart returns while the loop keeps going.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            this.StartThread();
        }

        protected override void OnStop()
        {
            // The loop sees this only at its next check, so the current pass and its sleep of
            // nFrequency seconds finish first.
            bStopService = true;
        }

        public void StartThread()
        {
            try
            {
                m_ServiceThread = new Thread(new ThreadStart(Start));
                m_ServiceThread.Start();
            }
            catch (Exception Ex)
            {
                
            }
        }

        public void Start()
        {
            try
            {
                // The log file sits under a logs folder beneath the application base path, and
                // both folders are checked before the logger opens the file.
                string strLogFile = Utility.fnGetAppBasePath() + "\\" + Constants.LOGS + "\\" + Constants.LOG_FILE;
                Utility.fnCheckDirectory(Utility.fnGetAppBasePath());
                Utility.fnCheckDirectory(Utility.fnGetAppBasePath() + "\\" + Constants.LOGS + "\\");
                m_objEventLogger = new KEventLogger(strLogFile);                
                m_objEventLogger.FileSizeInKb = 2048;
                m_objEventLogger.NoOfBackups = 4;
                // idMgr needs the logger before fnLoadPublicKeys is first called in the loop.
                idMgr.m_objEventLogger = m_objEventLogger;
                m_objEventLogger.fnLog("************************** Service Started ********************************", KEventLogger.INFORMATION, false, null);

                while (!bStopService)
                {
                    // Settings are reloaded on every pass, so edits take effect without a restart;
                    // when LoadConfigurations returns false, the pass only sleeps.
                    VaultServiceConfig objServiceConfig = new VaultServiceConfig();
                    try
                    {
                        if (objServiceConfig.LoadConfigurations())
                        {
                            // Placeholders are filled in the order server, database, user id,
                            // password for both connections.
                            string strConStr = "Server = {0}; Database = {1}; User Id = {2};Password = {3};";
                            string strSourceCon = string.Format(strConStr, objServiceConfig.strSourceServer, objServiceConfig.strSourceDB, objServiceConfig.strSourceUsername, objServiceConfig.strSourcePassword);
                            string strDestCon = string.Format(strConStr, objServiceConfig.strDestServer, objServiceConfig.strDestDB, objServiceConfig.strDestUsername, objServiceConfig.strDestPassword);
                            uboDBMgr = new DataManager(strSourceCon, strDestCon);
                            m_objEventLogger.fnLog("Getting configurarions...", KEventLogger.INFORMATION, false, null);
                            UBOconfigurations objtempConfig = uboDBMgr.fnGetUBOConfugrations();
                            // On the first successful fetch the two configurations are the same
                            // object, so the identity check below finds no change, and key loading
                            // then depends on the lookup check further down.
                            if (objConfig == null)
                            {
                                m_objEventLogger.fnLog("Got configurarions...", KEventLogger.INFORMATION, false, null);
                                objConfig = objtempConfig;
                            }

                            // A null fetch lands in the error branch even if an earlier pass
                            // stored a configuration.
                            if (objConfig != null && objtempConfig != null)
                            {
                                // For example, if UserTwoIdentity changes from A to B, the new
                                // configuration replaces the stored one and keys are loaded for
                                // the new identities.
                                if (!objConfig.UserOneIdentity.Equals(objtempConfig.UserOneIdentity) || !objConfig.UserTwoIdentity.Equals(objtempConfig.UserTwoIdentity))
                                {
                                    objConfig = objtempConfig;
                                    m_objEventLogger.fnLog("Getting public keys for the first time for confiugured users. User 1: " + objConfig.UserOneIdentity + ", User 2: " + objConfig.UserTwoIdentity, KEventLogger.INFORMATION, false, null);
                                    fnLoadPublicKeys(objConfig);
                                }

                                KSecure.Asymm keyMgr = new KSecure.Asymm();
                                KSecure.PublicIdentity user1Identiy = keyMgr.fnGetPublicIdentity(objConfig.UserOneIdentity, Utility.fnGetAppBasePath());
                                KSecure.PublicIdentity user2Identiy = keyMgr.fnGetPublicIdentity(objConfig.UserTwoIdentity, Utility.fnGetAppBasePath());
                                // A null identity means it is not available under the base path,
                                // so keys are loaded once and both lookups are retried.
                                if (user1Identiy == null || user2Identiy == null)
                                {
                                    m_objEventLogger.fnLog("Getting public keys for confiugured users. User 1: " + objConfig.UserOneIdentity + ", User 2: " + objConfig.UserTwoIdentity, KEventLogger.INFORMATION, false, null);
                                    fnLoadPublicKeys(objConfig);
                                    user1Identiy = keyMgr.fnGetPublicIdentity(objConfig.UserOneIdentity, Utility.fnGetAppBasePath());
                                    user2Identiy = keyMgr.fnGetPublicIdentity(objConfig.UserTwoIdentity, Utility.fnGetAppBasePath());
                                }

                                m_objEventLogger.fnLog("Getting Secure config. User 1: " + objConfig.UserOneIdentity + ", User 2: " + objConfig.UserTwoIdentity, KEventLogger.INFORMATION, false, null);
                                // The null-conditional reads let a still-missing identity pass
                                // null keys and emails on, and the returned secure configuration
                                // decides whether the pass goes on.
                                m_objEventLogger.fnLog("User 1: " + user1Identiy?.m_strEmailId + ", User 2: " + user2Identiy?.m_strEmailId, KEventLogger.INFORMATION, false, null);
                                string strSecureConfig = uboDBMgr.fnGetSecureConfigrations(user1Identiy?.m_strKey, user2Identiy?.m_strKey, user1Identiy?.m_strEmailId, user2Identiy?.m_strEmailId);
                                if (!string.IsNullOrEmpty(strSecureConfig))
                                {
                                    m_objEventLogger.fnLog("Securing record. User 1: " + objConfig.UserOneIdentity + ", User 2: " + objConfig.UserTwoIdentity, KEventLogger.INFORMATION, false, null);
                                    // The return value is not checked, because failures are logged
                                    // inside fnSecureFunction.
                                    fnSecureFunction(objServiceConfig.strSFKey);
                                }
                                else
                                {
                                    m_objEventLogger.fnLog("Failed to get secured configurations. Error : " + uboDBMgr.Error, KEventLogger.ERROR, false, null);
                                }
                            }
                            else
                            {
                                m_objEventLogger.fnLog("Failed to get configurations, please make sure configurations are in place and restart. Error : " + uboDBMgr.Error, KEventLogger.ERROR, false, null);
                            }

                        }
                    }
                    catch (Exception Ex)
                    {
                        // A failure in one pass is logged, and the loop still sleeps and tries
                        // again.
                        m_objEventLogger.fnLog("Exception in thread loop, exception : " + Ex.Message, KEventLogger.INFORMATION, false, null);
                    }
                    // nFrequency is in seconds, for example 60 gives 60000 ms. The sleep runs even
                    // when the pass failed.
                    Thread.Sleep(objServiceConfig.nFrequency * 1000);
                }
            }
            catch (Exception Ex)
            {
                // Reached only when something outside the per-pass try throws, such as the log
                // setup; the worker thread then ends.
                Utility.fnLogException(m_objEventLogger, Ex, "Start", "");
            }
        }

        /// <summary>
        /// Fetches unprocessed records filtered by strSFKey, secures each one not marked "Error",
        /// and writes a database update for every record. It returns false if any update fails or
        /// an exception occurs.
        /// </summary>
        private Boolean fnSecureFunction(string strSFKey)
        {
            bool bRetVal = true;
            try
            {
                List<UBOSFRecord> lstRecordsToProcess = uboDBMgr.fnGetUnprocessedRecrods(strSFKey);
                if (lstRecordsToProcess.Count > 0)
                {
                    m_objEventLogger.fnLog("Got " + lstRecordsToProcess.Count.ToString() + " records to process.", KEventLogger.INFORMATION, false, null);
                    Dictionary<UBOSecuredData, UBOSFRecord> dictRecordsToSave = new Dictionary<UBOSecuredData, UBOSFRecord>();
                    for (int i = 0; i < lstRecordsToProcess.Count; i++)
                    {
                        UBOSFRecord objRecord = lstRecordsToProcess[i];
                        UBOSecuredData objSecuredRecordData = null;
                        // A null or empty status, or any value other than the exact,
                        // case-sensitive "Error", is secured.
                        if (string.IsNullOrEmpty(objRecord.strQuatefenStatus) || !objRecord.strQuatefenStatus.Equals("Error"))
                        {
                            string strSecuredRecord = uboDBMgr.fnSecureRecord(lstRecordsToProcess[i]);
                            if (!string.IsNullOrEmpty(strSecuredRecord))
                            {
                                objSecuredRecordData = new UBOSecuredData();
                                // Each secured record gets a new GUID string as its QuatefenID.
                                objSecuredRecordData.QuatefenID = Guid.NewGuid().ToString();
                                // The given and family names are joined with one space, so two
                                // empty names give " ".
                                objSecuredRecordData.Name = objRecord.strGivenName + " " + objRecord.strFamilyName;
                                objSecuredRecordData.SFID = objRecord.strAmendment;
                                objSecuredRecordData.SecuredData = strSecuredRecord;
                                dictRecordsToSave.Add(objSecuredRecordData, objRecord);
                            }
                            else
                            {
                                m_objEventLogger.fnLog("Failed to secure data.Error : " + uboDBMgr.Error, KEventLogger.ERROR, false, null);
                            }
                        }

                        m_objEventLogger.fnLog("Updating records in DB.", KEventLogger.INFORMATION, false, null);
                        // Runs for every record, even when it was skipped or securing failed, in
                        // which case objSecuredRecordData is null. One failed update does not stop
                        // the remaining records.
                        if (!uboDBMgr.fnUpdateSecuredRecordsInDB(objSecuredRecordData, objRecord))
                        {
                            bRetVal = false;
                            m_objEventLogger.fnLog("Failed to update records in DB. Error : " + uboDBMgr.Error, KEventLogger.ERROR, false, null);
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                bRetVal = false;
                Utility.fnLogException(m_objEventLogger, Ex, "fnSecureFunction", "");
            }
            return bRetVal;
        }

        /// <summary>
        /// Passes both user identities and the admin identity to idMgr.fnSeperateRecipients and
        /// returns its success flag, or false on an exception. The two ref strings it fills are not
        /// read here, and callers recheck availability with fnGetPublicIdentity instead of using
        /// the result.
        /// </summary>
        private bool fnLoadPublicKeys(UBOconfigurations config)
        {
            bool bRetVal = true;
            try
            {
                // The order is user one, user two, then the admin identity.
                string[] arrWalletUsers = new string[3];
                arrWalletUsers[0] = config.UserOneIdentity;
                arrWalletUsers[1] = config.UserTwoIdentity;
                arrWalletUsers[2] = config.UBOAdminIdentity;
                string strToDownloadKeys = "";
                string strOfflineUsers = "";
                bRetVal = idMgr.fnSeperateRecipients(arrWalletUsers, ref strToDownloadKeys, ref strOfflineUsers);
                if (!bRetVal)
                {
                    m_objEventLogger.fnLog("Failed to get public keys for configured identities.", KEventLogger.INFORMATION, false, null);
                }
            }
            catch (Exception Ex)
            {
                bRetVal = false;
            }
            return bRetVal;
        }
    }
}
