/*
 * Serves one terminal connection on its own thread, started by the constructor. BehandleTilkobling
 * requires a CmdKobletil string, answers CmdOK, then reads command strings until CmdKoblefra or a
 * failed read. Each CmdSendpakkseddel is followed by a decimal length string, and Motta_Pakkseddel
 * reads exactly that many raw bytes into memory. SaveImportData parses the bytes, optionally
 * uploads their text over FTP, saves any backlog files from the input directory and then the new
 * data through Saver, and on a CordelDbLinkSaveException writes the new data to the input
 * directory for a later call. A static lock lets only one handler save at a time, and the transfer
 * counters are instance fields shared by the command loop and Motta_Pakkseddel.
 */
using CordelDBLink;
using HTServerServer;
using Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Net;

namespace HTServer
{
    public class KlientHandler
    {
        /// <summary>
        /// The accepted connection; the string protocol and the raw payload reads both go over its
        /// single stream, and it is disposed when BehandleTilkobling ends.
        /// </summary>
        private TcpClient klient;
        /// <summary>
        /// Replaced by the constructor's saver argument when one is given, otherwise a fresh
        /// CordelSaver per handler.
        /// </summary>
        private CordelSaver Saver = new CordelSaver();
        /// <summary>
        /// Byte count of the latest Read; it is also logged when a transfer ends short, where 0
        /// means the peer closed.
        /// </summary>
        private int BytesLest;
        /// <summary>
        /// Running byte count and expected payload size of the current transfer; the command loop
        /// resets them before each Motta_Pakkseddel.
        /// </summary>
        private int TotalBytesLest;
        private int DataLengde;
        private String ID;
        /// <summary>
        /// Allocated once from bufferSize and reused for every read, so one chunk is at most this
        /// many bytes.
        /// </summary>
        private int bufferSize;
        private byte[] buffer;
        private Boolean stopDataOverforing;
        private string EksportMappeSti;
        /// <summary>
        /// Static, so one lock covers every handler instance: two terminals uploading at once save
        /// one after the other.
        /// </summary>
        private static object syncSaver = new object();

        #region "Comandoliste klient-server kommunikasjon"
        /// <summary>
        /// Values travel as BinaryReader/BinaryWriter length-prefixed strings and are matched
        /// exactly, case included, so the wire text of CmdSendpakkseddel is "CmdSendPakkseddel".
        /// </summary>
        public class CommandoListe
        {
            public const string CmdOK = "CmdOK";
            public const string CmdAvbryt = "CmdAvbryt";
            public const string CmdKobletil = "CmdKobletil";
            public const string CmdKoblefra = "CmdKoblefra";
            public const string CmdSendpakkseddel = "CmdSendPakkseddel";
        }
        #endregion

        /// <summary>
        /// Returns at once: the session runs on a new thread that is not marked background, so an
        /// open session keeps the process alive.
        /// </summary>
        internal KlientHandler(TcpClient _client, string _id, string _eksportpath, int _buffsize = 1024, CordelSaver saver = null)
        {
            if (saver != null)
            {
                this.Saver = saver;
            }
            this.bufferSize = _buffsize;
            this.klient = _client;
            this.ID = _id;
            this.buffer = new byte[this.bufferSize];
            this.EksportMappeSti = _eksportpath;

            System.Threading.Thread thread = new System.Threading.Thread(BehandleTilkobling);
            thread.Start();
        }

        public void BehandleTilkobling()
        {
            try
            {
                using (BinaryReader br = new BinaryReader(this.klient.GetStream()))
                {
                    try
                    {
                        // The first string must be exactly CmdKobletil; anything else is logged,
                        // and the finally block closes the connection.
                        if (br.ReadString() == CommandoListe.CmdKobletil)
                        {
                            using (BinaryWriter wr = new BinaryWriter(this.klient.GetStream()))
                            {
                                wr.Write(CommandoListe.CmdOK);

                                Settings.logger.Write("KlientHandler: Terminal tilkoblet.", Logger.LogLevelDebug);

                                String _commando = "";

                                while (_commando != CommandoListe.CmdKoblefra)
                                {
                                    try
                                    {
                                        _commando = br.ReadString();
                                    }
                                    catch
                                    {
                                        // Any read failure, such as the peer dropping, is treated
                                        // as a disconnect, so the loop exits normally.
                                        _commando = CommandoListe.CmdKoblefra;
                                    }
                                    if (_commando == CommandoListe.CmdSendpakkseddel)
                                    {
                                        // The length arrives as a decimal string, e.g. "2500"
                                        // gives 2500 bytes; a non-number throws FormatException,
                                        // which ends the whole session through the outer catch.
                                        this.DataLengde = Int32.Parse(br.ReadString());
                                        this.TotalBytesLest = 0;
                                        this.stopDataOverforing = false;
                                        Motta_Pakkseddel();
                                    }
                                    else if (_commando == CommandoListe.CmdKoblefra)
                                    {
                                        this.stopDataOverforing = true;
                                    }
                                    else
                                    {
                                        // Unknown commands are only logged; the loop keeps
                                        // reading.
                                        Settings.logger.Write("KlientHandler: Ugyldig commando." + _commando, Logger.LogLevelDebug);
                                    }
                                }
                            }
                        }
                        else
                        {
                            Settings.logger.Write("KlientHandler: Klarte ikke å koble til.", Logger.LogLevelDebug);
                        }
                    }
                    catch (EndOfStreamException)
                    { }
                    catch (FormatException ex)
                    {
                        Settings.logger.Write("KlientHandler: FormatException: " + ex.Message, Logger.LogLevelDebug);
                    }
                    catch (SocketException ex)
                    {
                        Settings.logger.Write("KlientHandler: SocketException: " + ex.Message, Logger.LogLevelDebug);
                        Settings.logger.Write("KlientHandler: ErrorCode: " + ex.ErrorCode, Logger.LogLevelDebug);
                    }
                    catch (IOException ex)
                    {
                        Settings.logger.Write("KlientHandler: IOException: " + ex.Message, Logger.LogLevelDebug);
                        if (ex.InnerException != null)
                        {
                            Settings.logger.Write("KlientHandler: InnerException (type): " + ex.InnerException.GetType().ToString(), Logger.LogLevelDebug);
                            Settings.logger.Write("KlientHandler: InnerException (message): " + ex.InnerException.Message, Logger.LogLevelDebug);
                        }
                    }
                }
            }
            finally
            {
                // Runs on every exit path, including the failed handshake and the caught
                // exceptions.
                if (this.klient != null)
                {
                    this.klient.Dispose();
                }
            }

        }


        /// <summary>
        /// Reads the payload straight from the network stream after the length string, using the
        /// fields set by the command loop, and saves it only if every byte arrived.
        /// </summary>
        private void Motta_Pakkseddel()
        {
            NetworkStream wr = this.klient.GetStream();
            Settings.logger.Write("KlientHandler: Mottar data.....", Logger.LogLevelDebug);

            using (MemoryStream memStream = new MemoryStream())
            {

                while (TotalBytesLest < DataLengde && stopDataOverforing == false)
                {
                    // The count is capped at the bytes still owed, so no following command is
                    // consumed; with DataLengde 2500 and a 1024-byte buffer the reads are at most
                    // 1024, 1024 and 452.
                    BytesLest = wr.Read(this.buffer, 0, Math.Min(this.buffer.Length, DataLengde - TotalBytesLest));
                    if (BytesLest == 0)
                    {
                        // Read returns 0 when the peer has closed, leaving TotalBytesLest short of
                        // DataLengde.
                        break;
                    }

                    memStream.Write(this.buffer, 0, BytesLest);

                    TotalBytesLest += BytesLest;

                }

                // A short transfer is logged and dropped; with DataLengde 0 the loop is skipped
                // and an empty stream is saved.
                if (this.TotalBytesLest == DataLengde)
                {

                    lock (syncSaver)
                    {
                        SaveImportData(memStream, this.ID);
                    }
                }
                else
                {
                    Settings.logger.Write("KlientHandler: FERDIG_ERROR... Feil :" + BytesLest.ToString(), Logger.LogLevelDebug);
                }
            }
        }

        private void SaveImportData(MemoryStream mData, string id)
        {
            // The writes left the position at the end, and the parser must start at byte 0.
            mData.Position = 0;

            HtermImport import;
            Dictionary<HtermOrdre, List<HtermItem>> ordre;
            IFileParser htermDataReader = new FileParserGof();
            ordre = htermDataReader.Parse(mData, out import);

            if (Settings.UseFtpUpload() && Settings.GetFtpUploadUriString().Length > 0)
            {
                // This reader is not disposed, since disposing it would close mData, which the
                // catch below still reads.
                StreamReader reader = new StreamReader(mData);
                // Rewind again because Parse moved the position.
                reader.BaseStream.Position = 0;
                string data = reader.ReadToEnd();
                UploadToFtp(data, Settings.GetFtpUploadUriString());
            }

            try
            {
                // Files here are payloads whose earlier save failed; they are saved before the new
                // data, and each is deleted only after its SaveToCordel returns.
                string[] inputfiles = Directory.GetFiles(Settings.GetInputDirectory());
                if (inputfiles.Length > 0)
                {
                    Settings.logger.Write("KlientHandler: Forsøker å lagre tidligere mottatte data til Cordel.", Logger.LogLevelNotice);
                    foreach (String f in inputfiles)
                    {
                        Settings.logger.Write("KlientHandler: Lagrer fil: " + f, Logger.LogLevelDebug);
                        Dictionary<HtermOrdre, List<HtermItem>> pordre;
                        HtermImport pimport;

                        using (FileStream mfs = new FileStream(f, FileMode.Open))
                        {
                            IFileParser htermDataReader1 = new FileParserGof();
                            pordre = htermDataReader1.Parse(mfs, out pimport);
                            // If this throws, the file is kept, later backlog files are not tried,
                            // and the new data goes to the catch below instead of being saved.
                            this.Saver.SaveToCordel(pordre, pimport);
                        }
                        File.Delete(f);
                    }
                }
                this.Saver.SaveToCordel(ordre, import);
            }
            catch (CordelDbLinkSaveException)
            {
                // Only CordelDbLinkSaveException lands here; the new data is written as a file for
                // the next call to replay.
                Boolean ok = false;
                string newfile = "";
                // Path.GetRandomFileName is retried until it names no existing file.
                while (!ok)
                {
                    newfile = Path.Combine(Settings.GetInputDirectory(), Path.GetRandomFileName());
                    if (!File.Exists(newfile))
                        ok = true;
                }
                Settings.logger.Write("KlientHandler: Lagrer input til fil: " + newfile, Logger.LogLevelDebug);
                using (StreamReader reader = new StreamReader(mData))
                {
                    // Rewind because parsing or the FTP read left the position elsewhere;
                    // disposing this reader also closes mData.
                    reader.BaseStream.Position = 0;
                    File.WriteAllText(newfile, reader.ReadToEnd());
                }
            }
        }

        /// <summary>
        /// Retries files left in the output directory by earlier failed uploads, deleting each only
        /// on success. It then uploads the new data with saveOnError set, so a failure keeps that
        /// data there for the next call.
        /// </summary>
        private static void UploadToFtp(string data, string uriString)
        {
            string[] outputfiles = Directory.GetFiles(Settings.GetOutputDirectory());
            if (outputfiles.Length > 0)
            {
                Settings.logger.Write("Laster opp eksisterende filer til ftp.", Logger.LogLevelNotice);
            }
            foreach (String f in outputfiles)
            {
                try
                {
                    Settings.logger.Write("Forsøker å laste opp fil: " + f, Logger.LogLevelDebug);

                    // saveOnError is false here, so a failed retry does not write a second copy of
                    // a file that is already kept.
                    if (_UploadToFtp(File.ReadAllText(f), uriString, false))
                    {
                        File.Delete(f);
                    }
                }
                catch (Exception ex)
                {
                    Settings.logger.Write("Exception ved upload av eksisterende fil: " + ex.Message, Logger.LogLevelError);
                }
            }

            Settings.logger.Write("Forsøker å laste opp mottatte data til ftp.", Logger.LogLevelNotice);
            _UploadToFtp(data, uriString, true);
        }


        /// <summary>
        /// Lists the remote directory to pick an unused name, then uploads data; returns true only
        /// when no exception occurs.
        /// </summary>
        private static bool _UploadToFtp(string data, string uriString, bool saveOnError)
        {
            bool res = false;
            try
            {
                // List directories
                FtpWebRequest listrequest = (FtpWebRequest)WebRequest.Create(Settings.GetFtpUploadUri());
                listrequest.Method = System.Net.WebRequestMethods.Ftp.ListDirectory;
                FtpWebResponse listresponse = (FtpWebResponse)listrequest.GetResponse();
                StreamReader sreader = new StreamReader(listresponse.GetResponseStream());
                String dirlist = sreader.ReadToEnd();
                listresponse.Close();
                String[] dirs = dirlist.Split('\n');
                int iterator = 0;
                Boolean found = false;
                string target = Settings.GetFtpUploadFileName();
                // Adds an increasing number to the file name until no listing line contains it;
                // e.g. with htermdata.dat and htermdata.dat1 listed, iterator ends at 2.
                while (!found)
                {
                    if (iterator > 0)
                    {
                        target = Settings.GetFtpUploadFileName() + iterator.ToString();
                    }
                    found = true;
                    for (int i = 0; i < dirs.Length && found != false; i++)
                    {
                        // This is a substring match, so a name such as old_htermdata.dat also
                        // marks htermdata.dat as taken, and a trailing '\r' left by the split does
                        // no harm.
                        if (dirs[i].Contains(target))
                        {
                            found = false;
                        }
                    }
                    if (!found)
                    {
                        iterator++;
                    }
                }

                WebClient request = new WebClient();
                UriBuilder uri = new UriBuilder(uriString);
                if (iterator > 0)
                {
                    // uriString already ends in the file name, so the number is appended to it,
                    // e.g. .../htermdata.dat2.
                    uri.Path += iterator.ToString();
                }
                // Only ftp URIs are uploaded.
                if (uri.Scheme == "ftp")
                {
                    request.UploadString(uri.Uri, data);
                }
                res = true;
                Settings.logger.Write("Data lastet opp til ftp OK", Logger.LogLevelDebug);
            }
            catch (Exception ex)
            {
                Settings.logger.Write("Exception ved lagring til ftp: " + ex.Message, Logger.LogLevelError);
                // Saved under a fresh random name in the output directory, for UploadToFtp to
                // retry on a later call.
                if (saveOnError)
                {
                    Boolean ok = false;
                    string newfile = "";
                    while (!ok)
                    {
                        newfile = Path.Combine(Settings.GetOutputDirectory(), Path.GetRandomFileName());
                        if (!File.Exists(newfile))
                            ok = true;
                    }
                    File.WriteAllText(newfile, data);
                    Settings.logger.Write("Eksportdata lagret til fil: " + newfile, Logger.LogLevelDebug);
                }
            }

            return res;
        }
    }
}
