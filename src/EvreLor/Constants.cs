/*
 * Shared names for the log folder and file, the default service address, the key folder, file and
 * signature, and the status text; PASS and IOSEXCHANGE repeat KSecure.Constants values.
 */
namespace EvreLor
{
    public class Constants
    {
        public const string LOGS = "Logs";
        public const string LOG_FILE = "EvreLor.log";
        public const string WEB_SERVICE_URL = "https://service.example/GWPService.asmx";
        public const string MY_KEYS_FOLDER = "MyKeys";
        public const string KEYS_FILE = "Identities.dat";
        public const string KEYS_FILE_SIGN = "EvreLor Identities";
        public const string PASS = KSecure.Constants.PASS;
        public const string UNREG_STATUS = "Unregistered";
        public const string IOSEXCHANGE = KSecure.Constants.IOSEXCHANGE;
    }
}
