/*
 * Writes timestamped lines to a text log file, can also copy each message to the Windows
 * Application event log, and rotates the file into numbered backups once it reaches a size limit.
 * fnLog does all the work under one lock shared by every instance. It opens the file on first use,
 * writes the line, then checks the file length and hands off to fnGetBackup. fnGetBackup either
 * moves the file into the next free backup slot or calls fnReArrangeBackUpfiles to shift existing
 * backups when every slot is used. FileSizeInKb and NoOfBackups should be set before the first
 * fnLog call, and fnLog catches exceptions instead of passing them to its caller.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;

namespace EvreLor
{
    public class KEventLogger
    {
        private int m_nFileSizeinKB;
        private int m_nNoOfBackups;
        private string m_strLogFilePath;		//FileName of the file on which logging is to be done

        private FileStream m_oFileStream;
        private StreamWriter m_oStreamWriter;

        public static int ERROR = 1;
        public static int WARNING = 2;
        public static int INFORMATION = 4;

        /// <summary>
        /// The lock is static, so loggers writing to different files still serialize behind one
        /// another.
        /// </summary>
        public static object m_toLock = new object();

        /// <summary>
        /// Holds the number of the last backup slot written; zero means no slot has been found yet,
        /// which makes fnGetBackup scan the disk first.
        /// </summary>
        private int m_tnBackUpCounter = 0;

        public KEventLogger(string strLogFilePath)
        {
            m_strLogFilePath = strLogFilePath;
            m_oFileStream = null;
            m_oStreamWriter = null;
        }

        ~KEventLogger()
        {
            if (m_oStreamWriter != null)
            {
                m_oStreamWriter = null;
            }
        }

        /// <summary>
        /// The int severity is cast straight to EventLogEntryType, and ERROR 1, WARNING 2 and
        /// INFORMATION 4 match its Error, Warning and Information values. Returns 1 on success and
        /// -1 if creating or writing the entry throws.
        /// </summary>
        private int LogEvent(string strEventText, int nLevel)
        {
            int tnRetVal = 1;
            try
            {
                //Create an EventLog instance and assign its source.
                using (EventLog evlog = new EventLog())
                {
                    evlog.Source = "Application";
                    //Write an entry to the event log.  
                    strEventText = "Quatefen : " + strEventText;

                    evlog.WriteEntry(strEventText, (EventLogEntryType)nLevel);
                }
            }
            catch (Exception ex)
            {
                tnRetVal = -1;
            }
            return tnRetVal;

        }

        /// <summary>
        /// Does the same as LogEvent for callers that have no logger instance.
        /// </summary>
        public static int LogEventStatic(string strEventText, int nLevel)
        {
            int tnRetVal = 1;
            try
            {
                //Create an EventLog instance and assign its source.
                using (EventLog evlog = new EventLog())
                {
                    evlog.Source = "Application";
                    //Write an entry to the event log.    
                    strEventText = "Quatefen : " + strEventText;
                    evlog.WriteEntry(strEventText, (EventLogEntryType)nLevel);
                }
            }
            catch (Exception ex)
            {
                tnRetVal = -1;
            }
            return tnRetVal;

        }

        /// <summary>
        /// Each line has the form "threadId  date:milliseconds  Type  message", where Type is
        /// Error, Warning or Info; any severity other than ERROR or WARNING is written as Info.
        /// </summary>
        public void fnLog(string strMessage, int nSeverity, bool bLogEvent=false,Exception objExcp = null)
        {
            FileInfo oFileInfo = null;
            string tstrTypeOfLog = "Info";
            try
            {
                lock (m_toLock)
                {
                    if (m_oFileStream == null)
                    {
                        // Append mode keeps earlier content, and FileShare.ReadWrite lets other
                        // processes read the file while it is being written.
                        m_oFileStream = new FileStream(m_strLogFilePath, FileMode.Append, System.IO.FileAccess.Write, FileShare.ReadWrite);
                        m_oStreamWriter = new StreamWriter(m_oFileStream);
                        // AutoFlush pushes every write to disk, so the FileInfo length read below
                        // includes the line just written.
                        m_oStreamWriter.AutoFlush = true;
                    }
                    m_oStreamWriter.Write(Thread.CurrentThread.ManagedThreadId.ToString() + "  ");
                    DateTime dtNow = DateTime.Now;
                    m_oStreamWriter.Write(dtNow.ToString() + ":" + dtNow.Millisecond.ToString() + "  ");
                    if (nSeverity == ERROR)
                    {
                        tstrTypeOfLog = "Error";
                    }
                    if (nSeverity == WARNING)
                    {
                        tstrTypeOfLog = "Warning";
                    }
                    m_oStreamWriter.Write(tstrTypeOfLog + "  ");
                    if (objExcp != null)
                    {
                        strMessage = strMessage + " Stack Trace = " + objExcp.StackTrace;
                    }
                    m_oStreamWriter.Write(strMessage);
                    m_oStreamWriter.WriteLine("   ");
                    if (bLogEvent)
                    {
                        LogEvent(strMessage, nSeverity);
                    }
                    oFileInfo = new FileInfo(m_strLogFilePath);
                    // With FileSizeInKb = 512 the limit is 524288 bytes. If FileSizeInKb is left
                    // at 0, the limit is 0 and the file rotates after every line.
                    if (fnGetMaxLengthOfFile() <= oFileInfo.Length)
                    {
                        // The stream is closed before rotation so the file can be copied and
                        // deleted; the null fields make the next fnLog call reopen a fresh file.
                        m_oFileStream.Close();
                        m_oFileStream = null;
                        m_oStreamWriter = null;
                        fnGetBackup(oFileInfo);
                    }
                }
            }
            catch (Exception ex)
            {

            }
            finally
            {
                oFileInfo = null;
            }
        }

        private void fnGetBackup(FileInfo oFileInfo)
        {
            string tstrFileName = "";
            try
            {
                // after a restart, carry on after the backups already there
                if (m_tnBackUpCounter == 0)
                {
                    // Backup files are named by appending "Backup", the slot number and ".txt" to
                    // the log path. With slots 1 and 2 present and NoOfBackups 3, the counter
                    // stops at 2.
                    while (m_tnBackUpCounter < m_nNoOfBackups && File.Exists(m_strLogFilePath + "Backup" + (m_tnBackUpCounter + 1).ToString() + ".txt"))
                    {
                        m_tnBackUpCounter++;
                    }
                }
                if (m_tnBackUpCounter == m_nNoOfBackups)
                {
                    fnReArrangeBackUpfiles(oFileInfo);
                }
                else
                {
                    // The current log goes into the next slot, and any file already in that slot
                    // is replaced.
                    m_tnBackUpCounter++;
                    tstrFileName = m_strLogFilePath + "Backup" + m_tnBackUpCounter.ToString() + ".txt";
                    if (File.Exists(tstrFileName))
                    {
                        File.Delete(tstrFileName);
                    }
                    oFileInfo.CopyTo(tstrFileName);
                    oFileInfo.Delete();

                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// For NoOfBackups 3, Backup2 is copied over Backup1 and Backup3 over Backup2, so the
        /// oldest content is dropped, then the live log becomes Backup3. The counter ends equal to
        /// NoOfBackups, so later rotations keep shifting.
        /// </summary>
        private void fnReArrangeBackUpfiles(FileInfo oFileInfo)
        {
            try
            {
                m_tnBackUpCounter = 1;
                while (m_tnBackUpCounter < m_nNoOfBackups)
                {
                    File.Copy(m_strLogFilePath + "Backup" + (m_tnBackUpCounter + 1).ToString() + ".txt", m_strLogFilePath + "Backup" + (m_tnBackUpCounter).ToString() + ".txt", true);
                    m_tnBackUpCounter++;
                }
                File.Copy(m_strLogFilePath, m_strLogFilePath + "Backup" + (m_tnBackUpCounter).ToString() + ".txt", true);
                oFileInfo.Delete();
            }
            catch (Exception ex)
            {

            }
        }

        private long fnGetMaxLengthOfFile()
        {
            long tnlongLength = 0;
            try
            {
                // Converts the configured kilobytes to bytes.
                tnlongLength = 1024 * m_nFileSizeinKB;

            }
            catch (Exception ex)
            {

            }
            return tnlongLength;
        }

        public int NoOfBackups
        {
            get
            {
                return m_nNoOfBackups;
            }
            set
            {
                m_nNoOfBackups = value;
            }
        }

        public int FileSizeInKb
        {
            get
            {
                return m_nFileSizeinKB;
            }
            set
            {
                m_nFileSizeinKB = value;
            }
        }
        /// <summary>
        /// A stream that is already open keeps writing to the file it was opened on until a
        /// rotation closes it.
        /// </summary>
        public String LogFilePath
        {
            get
            {
                return m_strLogFilePath;
            }
            set
            {
                m_strLogFilePath = value;
            }
        }

    }
}
