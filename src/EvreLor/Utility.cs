/*
 * Resolves the folder the assembly was loaded from, creates folders on demand and passes exception
 * text to the event logger. Each helper catches its own errors and logs them through the static
 * logger instead of throwing, so callers get an empty or unchanged result on failure.
 */
using System;
using System.IO;

namespace EvreLor
{
    public class Utility
    {
        /// <summary>
        /// The folder of the EvreLor assembly: EvreLor.dat, Logs\ and the key stores live here.
        /// </summary>
        public static string fnGetAppBasePath()
        {
            string strRetVal = "";
            try
            {
                strRetVal = Path.GetDirectoryName(new Uri(typeof(Utility).Assembly.CodeBase).LocalPath);
            }
            catch (Exception Ex)
            {
                KEventLogger.LogEventStatic("Exception in fnGetAppBasePath, exception = " + Ex.Message, KEventLogger.ERROR);
            }
            return strRetVal;
        }

        public static void fnCheckDirectory(string strPath)
        {
            try
            {
                if (!Directory.Exists(strPath))
                {
                    Directory.CreateDirectory(strPath);
                }
            }
            catch (Exception Ex)
            {
                KEventLogger.LogEventStatic("Exception in fnCheckDirectory, exception = " + Ex.Message, KEventLogger.ERROR);
            }
        }

        public static void fnLogException(KEventLogger objLogger, Exception objExcp, string strFunction, string strDetails)
        {
            try
            {
                objLogger.fnLog("Exception in " + strFunction + ", exception = " + objExcp.Message + " " + strDetails, KEventLogger.ERROR, false, null);
            }
            catch (Exception Ex)
            {
                // Reached when the instance logger itself fails, for example when objLogger is
                // null.
                KEventLogger.LogEventStatic("Exception in fnLogException, exception = " + Ex.Message, KEventLogger.ERROR);
            }
        }
    }
}
