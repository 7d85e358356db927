/*
 * Starts one shared instance of the service in a sandbox under Root and gives the tests helpers to
 * drive and inspect it. The constructor wipes and recreates the folders, points the application
 * data folder and the Mono registry file at Root, and starts a local HTTP listener that answers
 * with HttpAnswer. It then writes the service settings to the registry, starts the server and
 * waits for its TCP port. Tests read results from the Cordel text files through NewRows and
 * NextOrdreNr and from the log file, and can reconfigure the service with SetSetting, Start and
 * Stop. Dispose stops the server and then the HTTP listener.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using HTServerServer;
using Microsoft.Win32;
using Xunit;

namespace HTServer.Tests
{
    /// <summary>
    /// Runs the service once for all tests, with its settings in a registry, its Cordel database
    /// and its folders in the test's output folder, and an HTTP address that the tests fill.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// Root lies beside the test assembly, so each run writes only inside its own output
        /// folder.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetDirectoryName(typeof(ServiceFixture).Assembly.Location), "service");
        /// <summary>
        /// Taken once at construction and used as the service's listening port for the whole run.
        /// </summary>
        public readonly int Port = FreePort();
        public readonly Server Server = new Server();
        /// <summary>
        /// Every request the HTTP watcher makes gets these bytes. It stays empty until a test sets
        /// it, and a test replaces the whole array.
        /// </summary>
        public byte[] HttpAnswer = new byte[0];
        private readonly HttpListener http = new HttpListener();

        public ServiceFixture()
        {
            // Removing the previous run's database, logs and registry lets row counts and log
            // checks start from nothing.
            if (Directory.Exists(Root))
            {
                Directory.Delete(Root, true);
            }
            Directory.CreateDirectory(Db);
            Directory.CreateDirectory(Path.Combine(Root, "Logs"));
            Directory.CreateDirectory(Watch);
            // The In, Out, Error and Tmp folders lie under the application data folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
            // Both variables are set before any registry access below, so the settings land in a
            // registry file under Root.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));

            int httpPort = FreePort();
            http.Prefixes.Add("http://127.0.0.1:" + httpPort + "/");
            // The listener starts before the settings are written and the server runs, so the
            // watcher's first poll already reaches it.
            http.Start();
            // The thread is a background thread, so a GetContext that is still waiting does not
            // keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();

            SetSetting("UseTcpListener", 1);
            SetSetting("ServerIP", "127.0.0.1");
            SetSetting("ServerPort", Port.ToString());
            SetSetting("CordelPath", Db);
            SetSetting("LogPath", Path.Combine(Root, "Logs"));
            SetSetting("UseFolderWatcher", 1);
            SetSetting("FolderWatcherPath", Watch);
            SetSetting("FolderWatcherFilter", "*");
            SetSetting("UseHttpWatcher", 1);
            SetSetting("HttpWatcherUrl", "http://127.0.0.1:" + httpPort + "/");
            SetSetting("HttpWathcerInterval", "200");
            // The settings are written first, so they are in place when Start runs the server.
            Start();
        }

        public string Db { get { return Path.Combine(Root, "Cordel"); } }
        public string Watch { get { return Path.Combine(Root, "Watch"); } }
        public string Log
        {
            // The file is opened afresh on each read, so WaitFor loops see lines as the service
            // writes them.
            get
            {
                // Shared for writing, so that the service can log while a test reads.
                using (StreamReader reader = new StreamReader(new FileStream(Path.Combine(Root, "Logs", "HtermLog.txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        public string AppFolder(string name)
        {
            string folder = Path.Combine(Root, "HTServer", name);
            // The folder is created if needed, so a test can list its files before the service has
            // written any.
            Directory.CreateDirectory(folder);
            return folder;
        }

        public void SetSetting(string name, object value)
        {
            // CreateSubKey opens the key or creates it, so the first write needs no setup. The key
            // is disposed after each value.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\services\htserver2\Parameters"))
            {
                key.SetValue(name, value);
            }
        }

        public void Start()
        {
            // Start returns only once the port accepts a connection; if that takes too long,
            // WaitFor fails the test.
            Server.Run();
            WaitFor(() => Listens(Port));
        }

        public static bool Listens(int port)
        {
            try
            {
                // A connection that opens and closes at once counts as listening. A refused
                // connect raises SocketException and gives false.
                new TcpClient("127.0.0.1", port).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// The rows that the action adds to the database's files, with the order date left out.
        /// </summary>
        public string NewRows(Action action)
        {
            string[] files = { "Ordre.txt", "Linje.txt", "Notat.txt" };
            int[] before = files.Select(f => Rows(f).Length).ToArray();
            action();
            // Each file's new rows are the ones past its earlier count, so this relies on the
            // files only growing. The result lists Ordre, then Linje, then Notat rows joined by
            // "\n", drops the date from Ordre rows only (i == 0), and is "" when nothing was
            // added.
            return string.Join("\n", files.SelectMany((f, i) => Rows(f).Skip(before[i]).Select(r => i == 0 ? WithoutDate(r) : r)));
        }

        /// <summary>
        /// Runs the action while the database folder is gone, so that Cordel cannot save.
        /// </summary>
        public void WithoutDb(Action action)
        {
            // Renaming keeps the data, so the finally block can restore the folder even when the
            // action fails an assertion.
            Directory.Move(Db, Db + "-borte");
            try
            {
                action();
            }
            finally
            {
                Directory.Move(Db + "-borte", Db);
            }
        }

        public int NextOrdreNr()
        {
            // The first column of each Ordre row is read as a number: rows 601 and 602 give 603,
            // and a missing or empty file gives 0 + 1 = 1.
            return Rows("Ordre.txt").Select(r => int.Parse(r.Split(';')[0])).DefaultIfEmpty(0).Max() + 1;
        }

        private string[] Rows(string file)
        {
            // A missing file counts as having no rows, which NewRows needs before the first save.
            return File.Exists(Path.Combine(Db, file)) ? File.ReadAllLines(Path.Combine(Db, file)) : new string[0];
        }

        private static string WithoutDate(string ordreRow)
        {
            // The column at index 5 is dropped, so "a;b;c;d;e;f;g" becomes "a;b;c;d;e;g".
            return string.Join(";", ordreRow.Split(';').Where((c, i) => i != 5));
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Polls up to 150 times with 100 ms pauses, about 15 seconds, and stops as soon as the
            // condition holds. The last check makes a timeout fail the test.
            for (int i = 0; i < 150 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port. The listener is stopped so that
            // the caller can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private void Serve()
        {
            while (http.IsListening)
            {
                // Listener errors are swallowed so the loop goes on to check IsListening again,
                // and it ends once the listener is no longer listening.
                try
                {
                    HttpListenerContext context = http.GetContext();
                    // The answer is read once per request, so one response never mixes two answers
                    // that a test sets.
                    byte[] answer = HttpAnswer;
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
                catch (HttpListenerException)
                {
                }
            }
        }

        public void Dispose()
        {
            Server.Stop();
            http.Close();
        }
    }

    /// <summary>
    /// xUnit makes one ServiceFixture for all classes marked [Collection("Service")], passes it to
    /// their constructors, runs their tests one at a time and disposes it at the end.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
