/*
 * Tests the running service end to end through each of its inputs: terminal sessions over TCP, raw
 * protocol messages, files dropped in the watched folder, answers from the HTTP address, and
 * uploads to an FTP server. Every test uses the one ServiceFixture of the Service collection, so
 * the tests run one after another. Each test turns back off what it turns on, or puts back the
 * path it changes. Results are checked through the rows a step adds to the Cordel files, the files
 * left in the In, Out, Error and FTP folders, and lines in the log.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CordelDBLink;
using HTServerServer;
using Xunit;

namespace HTServer.Tests
{
    [Collection("Service")]
    public class ServiceTests
    {
        /// <summary>
        /// Gof and Gof513 are sent together as one terminal session. The rows expected from them
        /// are listed in TerminalFilesOfOneSessionAreStoredWithTheirImportCodeAndPickupType.
        /// </summary>
        private const string Gof = "0000\n3005\nUke 50\n"
            + "0001\n1000512\n100142\n10027\n10031\n100405.03.2114:30:00\n2000ROR15\n20012.5\n0002\n"
            + "0001\n1000512\n10028\n2000BEND22\n20014\n0002\n9999\n";
        private const string Gof513 = "0000\n3005\nUke 50\n0001\n1000513\n10021\n2000KRAN\n20011\n0002\n9999\n";

        private readonly ServiceFixture service;

        public ServiceTests(ServiceFixture service)
        {
            this.service = service;
        }

        private void Send(params string[] files)
        {
            // The terminal waits for the service to close; a service that waits for more fails here.
            Task<string> sending = Task.Run(() => Terminal.Program.Send("127.0.0.1", service.Port, files.Select(Encoding.UTF8.GetBytes).ToArray()));
            // The 20 second bound turns a hung session into a failure rather than a stuck run, and
            // the terminal must report "CmdOK".
            Assert.True(sending.Wait(20000));
            Assert.Equal("CmdOK", sending.Result);
        }

        private static string SmallGof(int ordreNr)
        {
            // For 601 this gives "0000\n3006\nOrdre 601\n0001\n1000601\n2000A601\n20011\n0002\n",
            // which the tests below expect to become one Ordre row and one Linje row.
            return "0000\n3006\nOrdre " + ordreNr + "\n0001\n1000" + ordreNr + "\n2000A" + ordreNr + "\n20011\n0002\n";
        }

        [Fact]
        public void ServiceStartsListensAndClosesListenerAndDatabaseOnStop()
        {
            Assert.Contains("Cordeldatabasen åpnet og klar til bruk.", service.Log);
            Assert.True(ServiceFixture.Listens(service.Port));

            // The wait ends only when a save with empty input throws CordelDbLinkSaveException,
            // which the test takes as the database being closed by Stop.
            service.Server.Stop();
            ServiceFixture.WaitFor(() =>
            {
                try
                {
                    Cordel.SaveToDb(new Dictionary<HtermOrdre, List<HtermItem>>(), new HtermImport());
                    // Returning false keeps WaitFor polling.
                    return false;
                }
                catch (CordelDbLinkSaveException)
                {
                    return true;
                }
            });
            Assert.False(ServiceFixture.Listens(service.Port));

            // Stop leaves the HTTP watcher of the first start polling, so the next starts go without one.
            service.SetSetting("UseHttpWatcher", 0);
            // A database that can't be opened is logged, and the watchers start all the same.
            service.SetSetting("CordelPath", service.Db + "-mangler");
            Task.Run(() => service.Server.Run());
            // Singleline lets .* cross lines, so the match needs the open error to be logged
            // before the folder watcher's line.
            ServiceFixture.WaitFor(() => Regex.IsMatch(service.Log, "Feil ved åpning av Cordel-database.*FolderWatcher: Overvåker", RegexOptions.Singleline));
            service.Server.Stop();
            // The path is put back before the next start, so later tests save to the real
            // database.
            service.SetSetting("CordelPath", service.Db);
            // A port stored as a number is read as well as one stored as text.
            service.SetSetting("FtpDownloadPort", 21);
            // Start waits for the port, so the service is listening again for the other tests.
            service.Start();
            // Only the registry changes here, because the server was started above with the HTTP
            // watcher off.
            service.SetSetting("UseHttpWatcher", 1);
        }

        [Fact]
        public void TerminalFilesOfOneSessionAreStoredWithTheirImportCodeAndPickupType()
        {
            // Both files go in one Send call, so they share one session.
            string rows = service.NewRows(() => Send(Gof, Gof513));

            // Ordre rows show no date column, because NewRows leaves it out. Rows follow the order
            // numbers within each file.
            Assert.Equal("512;3;0;;42;5;0;Uke 50\n513;3;0;;0;5;0;Uke 50\n"
                + "512;0;ROR15;;2.5;0;0;1;7;2021-03-05 14:30:00;\n"
                + "512;0;BEND22;;4;0;0;0;8;0001-01-01 00:00:00;\n"
                + "513;0;KRAN;;1;0;0;0;1;0001-01-01 00:00:00;", rows);
        }

        /// <summary>
        /// Each case breaks the protocol at a different step: a first message other than
        /// CmdKobletil, an unknown command after the "CmdOK" reply, a length larger than the bytes
        /// that follow, and a length that is not a number.
        /// </summary>
        [Theory]
        [InlineData("CmdHei", null, null, "KlientHandler: Klarte ikke å koble til.")]
        [InlineData("CmdKobletil", "CmdUkjent", null, "KlientHandler: Ugyldig commando.CmdUkjent")]
        [InlineData("CmdKobletil", "CmdSendPakkseddel", "1000", "KlientHandler: FERDIG_ERROR")]
        [InlineData("CmdKobletil", "CmdSendPakkseddel", "ti", "KlientHandler: FormatException")]
        public void TerminalErrorsAreLoggedAndStoreNothing(string first, string command, string length, string logged)
        {
            string rows = service.NewRows(() =>
            {
                using (TcpClient client = new TcpClient("127.0.0.1", service.Port))
                {
                    BinaryWriter writer = new BinaryWriter(client.GetStream());
                    // BinaryWriter.Write(string) sends a length-prefixed string, the form that
                    // BinaryReader.ReadString reads back.
                    writer.Write(first);
                    if (command != null)
                    {
                        // The service's reply to CmdKobletil is read before the next command is
                        // written.
                        Assert.Equal("CmdOK", new BinaryReader(client.GetStream()).ReadString());
                        writer.Write(command);
                    }
                    if (length != null)
                    {
                        // Announces more bytes than it sends, or no number.
                        writer.Write(length);
                        writer.Write(Encoding.UTF8.GetBytes(Gof));
                    }
                    // Shutting down the sending side tells the service that no more bytes come.
                    // The loop then reads until the service closes, so the session has ended
                    // before rows are counted.
                    client.Client.Shutdown(SocketShutdown.Send);
                    while (client.GetStream().Read(new byte[1], 0, 1) > 0)
                    {
                    }
                }
            });

            // An empty result means that no Cordel file gained a row.
            Assert.Equal("", rows);
            // The log is polled rather than checked once.
            ServiceFixture.WaitFor(() => service.Log.Contains(logged));
        }

        [Fact]
        public void TerminalDataIsKeptInTheInFolderUntilCordelCanSaveIt()
        {
            string input = service.AppFolder("In");
            // With the database folder renamed the save fails, yet Send still expects "CmdOK".
            string rows = service.NewRows(() => service.WithoutDb(() => Send(SmallGof(601))));
            Assert.Equal("", rows);
            // The In folder holds exactly one file, whose text is the bytes that were sent.
            Assert.Equal(SmallGof(601), File.ReadAllText(Directory.GetFiles(input).Single()));

            // With the database back, the next session stores the kept order too, with 601 ahead
            // of 602 in each file, and the In folder is empty again.
            rows = service.NewRows(() => Send(SmallGof(602)));

            Assert.Equal("601;3;0;;0;6;0;Ordre 601\n602;3;0;;0;6;0;Ordre 602\n"
                + "601;0;A601;;1;0;0;0;;0001-01-01 00:00:00;\n602;0;A602;;1;0;0;0;;0001-01-01 00:00:00;", rows);
            Assert.Empty(Directory.GetFiles(input));
        }

        [Fact]
        public void TerminalDataIsCopiedToFtpAndKeptInTheOutFolderWhileFtpIsDown()
        {
            string ftpFolder = Path.Combine(service.Root, "ftp");
            Directory.CreateDirectory(ftpFolder);
            int port = ServiceFixture.FreePort();
            service.SetSetting("UseFtpUpload", 1);
            service.SetSetting("FtpUploadHost", "127.0.0.1");
            service.SetSetting("FtpUploadPort", port.ToString());
            service.SetSetting("FtpUploadUsername", "htserver");
            service.SetSetting("FtpUploadPassword", "htserver");
            // Called after the registry writes, so the running service picks up the upload
            // settings.
            Settings.LoadSettingsFromReg();
            Process ftp = StartFtp(port, ftpFolder);
            try
            {
                string rows = service.NewRows(() =>
                {
                    Send(SmallGof(701));
                    Send(SmallGof(702));
                });
                // Each upload gets the next name: htermdata.dat, then .dat1, and on to .dat3
                // below, so the numbering carries on across the outage.
                Assert.Equal(SmallGof(701), File.ReadAllText(Path.Combine(ftpFolder, "htermdata.dat")));
                Assert.Equal(SmallGof(702), File.ReadAllText(Path.Combine(ftpFolder, "htermdata.dat1")));
                // Two orders of one Ordre row and one Linje row each give four rows.
                Assert.Equal(4, rows.Split('\n').Length);

                ftp.Kill();
                // Waiting for exit makes sure the FTP server is gone before the next send.
                ftp.WaitForExit();
                rows = service.NewRows(() => Send(SmallGof(703)));
                // The database still gets the order's two rows, while the data waits in the Out
                // folder as one file.
                Assert.Equal(SmallGof(703), File.ReadAllText(Directory.GetFiles(service.AppFolder("Out")).Single()));
                Assert.Equal(2, rows.Split('\n').Length);

                ftp = StartFtp(port, ftpFolder);
                // The first send after the restart uploads the waiting 703 ahead of 704 and leaves
                // Out empty.
                Send(SmallGof(704));
                Assert.Equal(SmallGof(703), File.ReadAllText(Path.Combine(ftpFolder, "htermdata.dat2")));
                Assert.Equal(SmallGof(704), File.ReadAllText(Path.Combine(ftpFolder, "htermdata.dat3")));
                Assert.Empty(Directory.GetFiles(service.AppFolder("Out")));
            }
            finally
            {
                // The finally block kills the server, turns upload off and reloads, so the other
                // tests run without FTP.
                ftp.Kill();
                service.SetSetting("UseFtpUpload", 0);
                Settings.LoadSettingsFromReg();
            }
        }

        private static Process StartFtp(int port, string folder)
        {
            // Runs pyftpdlib on the given port with write access to the folder, using the same
            // user and password as the upload settings.
            ProcessStartInfo start = new ProcessStartInfo("/usr/bin/python3",
                "-m pyftpdlib -i 127.0.0.1 -p " + port + " -w -d " + folder + " -u htserver -P htserver");
            start.UseShellExecute = false;
            start.RedirectStandardError = true;
            Process ftp = Process.Start(start);
            // Standard error is redirected and read in the background, so the pipe keeps draining
            // while the server runs.
            ftp.BeginErrorReadLine();
            // Returns only once the FTP server accepts connections.
            ServiceFixture.WaitFor(() => ServiceFixture.Listens(port));
            return ftp;
        }

        /// <summary>
        /// Header row of the semicolon-separated format that the folder and HTTP watchers import,
        /// with seven columns.
        /// </summary>
        internal const string Tmc = "ORDRENR;KUNDENR;KUNDEREF;VARENR;TEKST;ANTALL;PRIS\n";

        [Fact]
        public void FileDroppedInTheWatchedFolderIsImportedAfterAnUnknownOne()
        {
            string unknown = Path.Combine(service.Watch, "ukjent.txt");
            string known = Path.Combine(service.Watch, "ordre.csv");
            string rows = service.NewRows(() =>
            {
                // The unknown file is written before the known one. Waiting until the known file
                // is gone shows that it was picked up after the unknown one.
                File.WriteAllText(unknown, "hei\nverden\n");
                File.WriteAllText(known, Tmc + "7501;200;Ref;4711;Rør;2;10\n7501;200;Ref;4712;Bend;1;5\n");
                ServiceFixture.WaitFor(() => !File.Exists(known));
            });

            // Two lines with the same order number become one Ordre row and two Linje rows.
            Assert.Equal("7501;1;200;Ref;0;346;12;\n7501;1;4711;Rør;2;10;0;0;;0001-01-01 00:00:00;\n"
                + "7501;1;4712;Bend;1;5;0;0;;0001-01-01 00:00:00;", rows);
            Assert.Contains("FolderWatcher: Ukjent format på fil " + unknown, service.Log);
        }

        [Fact]
        public void NewAnswerFromTheHttpAddressIsImportedOnce()
        {
            string lines = Path.Combine(service.Db, "Linje.txt");
            string rows = service.NewRows(() =>
            {
                service.HttpAnswer = Encoding.UTF8.GetBytes(Tmc + "7601;200;A;H1;Rør;1;10\n7602;201;B;H2;Bend;1;5\n");
                // The wait is on Linje.txt, so it ends only after the first answer's last line is
                // stored.
                ServiceFixture.WaitFor(() => File.Exists(lines) && File.ReadAllText(lines).Contains(";H2;"));
                // Polls that get the same answer import nothing.
                Thread.Sleep(1000);
                // The second answer has two lines for 7603, which end up as one Ordre row and two
                // Linje rows.
                service.HttpAnswer = Encoding.UTF8.GetBytes(Tmc + "7603;202;C;H3;Kran;1;90\n7603;202;C;H4;Vask;1;80\n");
                ServiceFixture.WaitFor(() => File.ReadAllText(lines).Contains(";H4;"));
            });
            // 7601 and 7602 appear once each, so the polls that repeated the first answer stored
            // nothing more.
            Assert.Equal("7601;1;200;A;0;346;12;\n7602;1;201;B;0;346;12;\n7603;1;202;C;0;346;12;\n"
                + "7601;1;H1;Rør;1;10;0;0;;0001-01-01 00:00:00;\n7602;1;H2;Bend;1;5;0;0;;0001-01-01 00:00:00;\n"
                + "7603;1;H3;Kran;1;90;0;0;;0001-01-01 00:00:00;\n7603;1;H4;Vask;1;80;0;0;;0001-01-01 00:00:00;", rows);
            // Downloads wait in the Tmp folder, not in the terminal's In folder.
            Assert.Contains("HttpWatcher: Nedlastet til fil: " + Path.Combine(service.Root, "HTServer\\Tmp"), service.Log);

            service.HttpAnswer = Encoding.UTF8.GetBytes("hei\nverden\n");
            // An answer in no known format ends up as a file in the Error folder with the same
            // text.
            ServiceFixture.WaitFor(() => Directory.GetFiles(service.AppFolder("Error")).Any(f => File.ReadAllText(f) == "hei\nverden\n"));
        }
    }
}
