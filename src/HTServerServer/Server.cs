/*
 * Starts the service's workers on background threads according to registry settings: a TCP
 * listener, a folder watcher and an HTTP watcher. Run loads the settings and adds a file log
 * writer before anything else, since every later step reads them. The static cordelDbOpen event
 * starts signaled. When the TCP listener is enabled, Run resets the event first, so the watcher
 * branches block Run until some other code sets it again. Stop aborts the TCP and folder threads
 * if they are running.
 */
using CordelDBLink;
using HTServer;
using Logging;
using System.Net.Mail;
using System.Net.Sockets;
using System.Security.Principal;
using Microsoft.Win32;

namespace HTServerServer
{
    public class Server
    {
        private System.Threading.Thread tcpListnerThread;
        private System.Threading.Thread folderWatcherThread;
        private System.Threading.Thread httpWatcherThread;
        /// <summary>
        /// Manual reset, so once set it stays set and every waiting WaitOne returns.
        /// </summary>
        public static System.Threading.ManualResetEvent cordelDbOpen = new System.Threading.ManualResetEvent(true);
        private static HttpWatcher hw;
        private static FolderWatcher fw = new FolderWatcher();

        public void Run()
        {
            // Laster inn serverinnstillinger fra registry
            Settings.LoadSettingsFromReg();

            // logger
            Settings.logger.AddLogWriter(new FileWriter(Settings.GetLogPath() + "\\HtermLog.txt"), Logger.LogLevelDebug);

            // Created even when the HTTP watcher is disabled.
            hw = new HttpWatcher(Settings.GetHttpWatcherUrl(), Settings.GetTmpDirectory(), Settings.GetErrorDirectory(), Settings.GetHttpWatcherInterval());

            // Sette logger i CordelLink
            CordelDBLink.Cordel.SetLogger(Settings.logger);
            // Start tcp-listner thread
            if (Settings.UseTcpListener())
            {
                cordelDbOpen.Reset();

                Settings.logger.Write("Forsøker å starte Tcp-listener.", Logger.LogLevelDebug);

                tcpListnerThread = new System.Threading.Thread(new System.Threading.ThreadStart(HTServer.cNettverk.StartServer));
                // Background threads do not keep the process alive after the foreground ones end.
                tcpListnerThread.IsBackground = true;
                tcpListnerThread.Start();
            }
            if (Settings.UseFolderWatcher())
            {
                // With the listener enabled this blocks until the event is set; otherwise it
                // returns at once.
                cordelDbOpen.WaitOne();

                Settings.logger.Write("Forsøker å starte Folderwatcher.", Logger.LogLevelDebug);

                // Start folderwatcher thread
                folderWatcherThread = new System.Threading.Thread(new System.Threading.ThreadStart(fw.StartWathcer));
                folderWatcherThread.IsBackground = true;
                folderWatcherThread.Start();
            }
            if (Settings.UseHttpWatcher())
            {
                cordelDbOpen.WaitOne();

                Settings.logger.Write("HttpWatcher: Forsøker å starte HttpWatcher.", Logger.LogLevelDebug);

                // Start httpwatcherthread
                httpWatcherThread = new System.Threading.Thread(new System.Threading.ThreadStart(hw.StartWatcher));
                httpWatcherThread.IsBackground = true;
                httpWatcherThread.Start();
            }
        }

        public void Stop()
        {
            // The null checks skip threads that were never started because their feature is off.
            if (tcpListnerThread != null && tcpListnerThread.IsAlive)
            {
                tcpListnerThread.Abort();
            }
            if (folderWatcherThread != null && folderWatcherThread.IsAlive)
            {
                folderWatcherThread.Abort();
            }
        }
    }
}
