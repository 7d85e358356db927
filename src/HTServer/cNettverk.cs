using System;
using System.Net.Sockets;
using System.Threading;
using CordelDBLink;
using HTServerServer;

namespace HTServer
{
    /// <summary>
    /// Static TCP front end: opens the Cordel database, accepts terminal connections asynchronously
    /// and blocks the calling thread until StoppServer is signalled.
    /// </summary>
    class cNettverk
    {
        static TcpListener ServerLytter;
        static int KlientNr = 0;
        static bool _avbryt = false;
        /// <summary>
        /// Brukes for å signalisere avslutning av server (kanselering av AsyncCallBack).
        /// </summary>
        public static bool Avbryt { get { return _avbryt; } }
        public static AutoResetEvent StoppServer = new AutoResetEvent(false);

        public static void StartServer()
        {
            Settings.logger.Write("Forsøker å åpne Cordel-database.", Logging.Logger.LogLevelDebug);
            // The listener is only started when OpenDB returns 0; on any other result nothing is
            // listened on and the method returns after logging and signalling cordelDbOpen.
            if (Cordel.OpenDB(Settings.CORDEL_PATH) == 0)
            {
                // Signalled before the listener exists, so a waiter on cordelDbOpen may run while
                // the port is not yet open.
                Server.cordelDbOpen.Set();                      //Signalerer til Server.cs at cordeldatabase er åpen.
                Settings.logger.Write("Cordeldatabasen åpnet og klar til bruk.", Logging.Logger.LogLevelNotice);
                try
                {
                    ServerLytter = new TcpListener(Settings.SERVER_IP, Settings.SERVER_PORT);
                    System.Console.WriteLine("Starter srv (Lytter) --> "
                        + Settings.SERVER_IP.ToString()
                        + ":"
                        + Settings.SERVER_PORT.ToString()
                        + "\n\n");

                    // Reset here so a restart after an earlier stop clears the cancel flag.
                    _avbryt = false;

                    ServerLytter.Start();

                    //Installerer tilkoblingshandleren, applikasjonen fortsetter i TilkoblingsHandler():
                    ServerLytter.BeginAcceptTcpClient(TilkoblingsHandler, null);

                    Settings.logger.Write("Tcp-listener startet og klar til bruk.", Logging.Logger.LogLevelNotice);
                    // Blocks until another thread sets StoppServer; the finally block then stops
                    // the listener and closes the database.
                    StoppServer.WaitOne();
                }
                catch (SocketException e)
                {
                    Settings.logger.Write("cNettverk: Feil ved start av lyttetråd", Logging.Logger.LogLevelError);
                    Settings.logger.Write("cNettverk: " + e.Message, Logging.Logger.LogLevelError);
                }
                finally
                {
                    // Set before Stop so code polling Avbryt sees shutdown as soon as the listener
                    // goes away.
                    _avbryt = true;
                    Settings.logger.Write("cNettverk: Server stopper...", Logging.Logger.LogLevelNotice);
                    if (ServerLytter != null)
                        ServerLytter.Stop();
                    Settings.logger.Write("Lukker Cordeldatabase.", Logging.Logger.LogLevelDebug);
                    // Runs on every exit path once the database was opened, including a socket
                    // error at start.
                    Cordel.CloseDB();
                }
            }
            else
            {
                Settings.logger.Write("Feil ved åpning av Cordel-database.", Logging.Logger.LogLevelError);
                Server.cordelDbOpen.Set();                      //Server.cs skal ikke vente på en database som ikke åpnes.
            }
        }

        /// <summary>
        /// Accept callback: completes one connection, re-arms the listener at once so later
        /// terminals are not kept waiting, then hands the client off.
        /// </summary>
        private static void TilkoblingsHandler(IAsyncResult result)
        {
            TcpClient lClient = null;
            Settings.logger.Write("Tcp-listner mottar data.", Logging.Logger.LogLevelDebug);
			//Komplettering av asynkront tilkobling, det som ikke ble fordigstillet i StartServer:
            try
            {
                // Throws ObjectDisposedException after ServerLytter.Stop, which is how the
                // callback chain ends on shutdown.
                lClient = ServerLytter.EndAcceptTcpClient(result);
            }
            catch (ObjectDisposedException)
            {
                return;                                                     //Ved avslutning av server appliksajon.
            }

            //Neste tilkoblingsforsøk installeres her og 
            //asynk mottak av kall fra port står og venter ved TCP-lytteren:
            try
            {
                ServerLytter.BeginAcceptTcpClient(TilkoblingsHandler, null);
            }
            catch (InvalidOperationException)
            {
                lClient.Close();                                            //Lytteren ble stoppet etter tilkoblingen.
                return;
            }

            //Her er tilkobling koblet ok!
            if (lClient != null)
            {
                // Callbacks can run on several pool threads at once, so the counter is bumped
                // atomically.
                int nr = Interlocked.Increment(ref KlientNr);
                new KlientHandler(lClient
                    , "PAKKSEDDEL" + nr.ToString()
                    , Settings.CORDEL_PATH
                    , Settings.SERVER_BUFFERSIZE
                    , null);
            }
        }
    }
}
