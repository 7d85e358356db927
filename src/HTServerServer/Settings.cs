/*
 * Holds the service configuration as process-wide static fields and exposes it through small
 * getters. LoadSettingsFromReg fills the fields from the Parameters subkey of the service's key
 * under HKEY_LOCAL_MACHINE. It must run before any getter, since the string fields stay null until
 * then. GetFtpUploadUri and GetFtpUploadUriString build an FTP address from the upload fields. The
 * directory getters create their folder under the application data folder whenever it does not
 * exist.
 */
using Logging;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace HTServerServer
{
    public static class Settings
    {
        /// <summary>
        /// Shared by every class that logs; writers are added to it at startup.
        /// </summary>
        public static Logger logger = new Logger();

        // application root
        public static string APPLICATION_ROOT = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

        /// <summary>
        /// The USE_ fields hold registry DWORD values; any value above 0 turns the feature on.
        /// </summary>
        public static int USE_TCP_LISTENER;
        public static IPAddress SERVER_IP;
        public static int SERVER_PORT;
        public static int SERVER_BUFFERSIZE;
        public static string CORDEL_PATH;

        public static int USE_FTP_UPLOAD;
        public static string FTP_UPLOAD_HOST;
        public static int FTP_UPLOAD_PORT;
        public static string FTP_UPLOAD_REMOTEDIR;
        public static string FTP_UPLOAD_FILENAME;
        public static string FTP_UPLOAD_USERNAME;
        public static string FTP_UPLOAD_PASSWORD;

        public static string FTP_DOWNLOAD_HOST;
        public static int FTP_DOWNLOAD_PORT;
        public static string FTP_DOWNLOAD_REMOTEDIR;

        public static int USE_FOLDER_WATCHER;
        public static string WATCHER_PATH;
        public static string WATCHER_FILTER;

        public static int USE_HTTP_WATCHER;
        public static string HTTP_WATCHER_URL;
        public static int HTTP_WATHCER_INTERVAL;

        public static int HENTEORDRE_NR;

        public static string LOG_PATH;

        public static string OUTPUT_DIRECTORY;
        public static string ERROR_DIRECTORY;
        public static string INPUT_DIRECTORY;
        public static string TMP_DIRECTORY;
        public static string SERVICE_NAME;

        /// <summary>
        /// Reads each value once; calling again overwrites every field.
        /// </summary>
        public static void LoadSettingsFromReg()
        {
            // Only a null SERVICE_NAME falls back to the default; an empty string is used as is.
            string thisservicename = SERVICE_NAME ?? "htserver2"; // default to "htserver2" if not set...
            string servicepath = string.Format(@"SYSTEM\CurrentControlSet\services\{0}\Parameters", thisservicename);
            // OpenSubKey returns null when the key is missing, and the first GetValue below then
            // throws NullReferenceException.
            using (RegistryKey settings = Registry.LocalMachine.OpenSubKey(servicepath))
            {
                // The int casts need DWORD values; a value stored as a string throws
                // InvalidCastException. A missing UseTcpListener defaults to 1, so the listener is
                // on unless turned off.
                USE_TCP_LISTENER = (int)settings.GetValue("UseTcpListener", 1);
                // ServerIP has no usable default: the empty string makes IPAddress.Parse throw
                // FormatException.
                SERVER_IP = IPAddress.Parse(settings.GetValue("ServerIP", "").ToString());
                SERVER_PORT = Int32.Parse(settings.GetValue("ServerPort", "21").ToString());
                SERVER_BUFFERSIZE = Int32.Parse(settings.GetValue("BufferSize", "1024").ToString());
                // CordelPath has no default, so a missing value throws NullReferenceException.
                CORDEL_PATH = settings.GetValue("CordelPath").ToString();
                USE_FTP_UPLOAD = (int)settings.GetValue("UseFtpUpload", 0);
                FTP_UPLOAD_HOST = (string)settings.GetValue("FtpUploadHost", "");
                FTP_UPLOAD_PORT = 21;
                // TryParse writes 0 to the field when parsing fails, so the 21 set above survives
                // only if the call succeeds; "abc" leaves 0, not 21.
                Int32.TryParse(settings.GetValue("FtpUploadPort", "21").ToString(), out FTP_UPLOAD_PORT);
                FTP_UPLOAD_REMOTEDIR = (string)settings.GetValue("FtpUploadRemoteDir", ".");
                FTP_UPLOAD_FILENAME = (string)settings.GetValue("FtpUploadFileName", "htermdata.dat");
                FTP_UPLOAD_USERNAME = (string)settings.GetValue("FtpUploadUsername", "");
                FTP_UPLOAD_PASSWORD = (string)settings.GetValue("FtpUploadPassword", "");

                FTP_DOWNLOAD_HOST = (string)settings.GetValue("FtpDownloadHost", "");
                FTP_DOWNLOAD_PORT = 21;
                // The same pattern applies here: a value that does not parse leaves 0.
                Int32.TryParse(settings.GetValue("FtpDownloadPort", "21").ToString(), out FTP_DOWNLOAD_PORT);
                FTP_DOWNLOAD_REMOTEDIR = (string)settings.GetValue("FtpDownloadRemoteDir", "");

                USE_FOLDER_WATCHER = (int)settings.GetValue("UseFolderWatcher", 0);
                WATCHER_PATH = (string)settings.GetValue("FolderWatcherPath", "");
                WATCHER_FILTER = (string)settings.GetValue("FolderWatcherFilter", "");

                USE_HTTP_WATCHER = (int)settings.GetValue("UseHttpWatcher", 0);
                HTTP_WATCHER_URL = (string)settings.GetValue("HttpWatcherUrl", "");
                HTTP_WATHCER_INTERVAL = 10000;
                // An unparsable interval leaves 0, not 10000.
                Int32.TryParse(settings.GetValue("HttpWathcerInterval", "10000").ToString(), out HTTP_WATHCER_INTERVAL);

                HENTEORDRE_NR = 0;
                Int32.TryParse(settings.GetValue("PickupOrderNumber", "0").ToString(), out HENTEORDRE_NR);

                LOG_PATH = (string)settings.GetValue("LogPath", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HTServer\\Logs"));
                // The default above applies only when the value is absent; a LogPath that is
                // present but empty is replaced here.
                if (LOG_PATH.Length == 0) { LOG_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HTServer\\Logs"); }

                // The working directories are fixed under the application data folder and are not
                // read from the registry.
                OUTPUT_DIRECTORY = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HTServer\\Out");
                if (OUTPUT_DIRECTORY.Length == 0) { OUTPUT_DIRECTORY = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HTServer\\Out"); }

                ERROR_DIRECTORY = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HTServer\\Error");
                if (ERROR_DIRECTORY.Length == 0) { ERROR_DIRECTORY = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HTServer\\Error"); }

                INPUT_DIRECTORY = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HTServer\\In");
                if (INPUT_DIRECTORY.Length == 0) { INPUT_DIRECTORY = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HTServer\\In"); }

                TMP_DIRECTORY = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HTServer\\Tmp");
                if (TMP_DIRECTORY.Length == 0) { TMP_DIRECTORY = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HTServer\\Tmp"); }
            }
        }

        public static String GetFtpUploadUriString()
        {
            StringBuilder result = new StringBuilder(GetFtpUploadUri());
            result.Append("/" + FTP_UPLOAD_FILENAME);

            return result.ToString();
        }

        public static String GetFtpUploadUri()
        {
            StringBuilder result = new StringBuilder("");

            // Returns an empty string unless both host and file name are set.
            if (FTP_UPLOAD_HOST.Length > 0 && FTP_UPLOAD_FILENAME.Length > 0)
            {
                result.Append("ftp://");
                // Credentials are embedded only when both user name and password are non-empty.
                if (FTP_UPLOAD_USERNAME.Length > 0 && FTP_UPLOAD_PASSWORD.Length > 0)
                {
                    result.Append(FTP_UPLOAD_USERNAME + ":" + FTP_UPLOAD_PASSWORD + "@");
                }
                // The port is always written, 21 by default.
                result.Append(FTP_UPLOAD_HOST + ":" + FTP_UPLOAD_PORT);
                if (FTP_UPLOAD_REMOTEDIR.Length > 0)
                {
                    result.Append("/" + FTP_UPLOAD_REMOTEDIR);
                }
            }

            return result.ToString();
        }

        public static string GetWatcherPath()
        {
            return WATCHER_PATH;
        }

        public static string GetWatcherFilter()
        {
            return WATCHER_FILTER;
        }

        public static string GetHttpWatcherUrl()
        {
            return HTTP_WATCHER_URL;
        }

        public static int GetHttpWatcherInterval()
        {
            return HTTP_WATHCER_INTERVAL;
        }

        public static int GetHenteordreNr()
        {
            return HENTEORDRE_NR;
        }

        /// <summary>
        /// For the Use* flags, 0 or a negative value disables the feature.
        /// </summary>
        public static bool UseFtpUpload()
        {
            return (USE_FTP_UPLOAD > 0);
        }

        public static bool UseFolderWatcher()
        {
            return (USE_FOLDER_WATCHER > 0);
        }

        public static bool UseTcpListener()
        {
            return (USE_TCP_LISTENER > 0);
        }

        public static bool UseHttpWatcher()
        {
            return (USE_HTTP_WATCHER > 0);
        }

        public static string GetLogPath()
        {
            return LOG_PATH;
        }

        public static string GetFtpUploadFileName()
        {
            return Settings.FTP_UPLOAD_FILENAME;
        }

        public static string GetOutputDirectory()
        {
            // Each directory getter creates its folder, with any missing parents, on every call
            // where it is absent, so callers can write into it at once; a failure throws from the
            // getter.
            if (!Directory.Exists(OUTPUT_DIRECTORY))
            {
                Directory.CreateDirectory(OUTPUT_DIRECTORY);
            }

            return OUTPUT_DIRECTORY;
        }

        public static string GetErrorDirectory()
        {
            if (!Directory.Exists(ERROR_DIRECTORY))
            {
                Directory.CreateDirectory(ERROR_DIRECTORY);
            }

            return ERROR_DIRECTORY;
        }

        public static string GetInputDirectory()
        {
            if (!Directory.Exists(INPUT_DIRECTORY))
            {
                Directory.CreateDirectory(INPUT_DIRECTORY);
            }

            return INPUT_DIRECTORY;
        }

        public static string GetTmpDirectory()
        {
            if (!Directory.Exists(TMP_DIRECTORY))
            {
                Directory.CreateDirectory(TMP_DIRECTORY);
            }

            return TMP_DIRECTORY;
        }
    }
}
