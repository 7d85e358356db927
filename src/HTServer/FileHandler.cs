using System.IO;
using System.Threading;
using CordelDBLink;
using Logging;
using System.Collections.Generic;
using HTServerServer;

namespace HTServer
{
    /// <summary>
    /// Parses one file with the given parser, stores it with the given saver, and deletes the file
    /// on success.
    /// </summary>
    public class FileHandler
    {
        private string FileName;
        private IFileParser Parser;
        private CordelSaver Saver;

        public FileHandler(string fileName, IFileParser parser, CordelSaver saver)
        {
            FileName = fileName;
            Parser = parser;
            Saver = saver;
        }

        /// <summary>
        /// Only checks existence here; the work runs on a new foreground thread, so a running
        /// import keeps the process alive.
        /// </summary>
        public void ProcessFileAsync()
        {
            // Hent fil:
            if (!File.Exists(FileName))
                throw new FileHandlerException();

            // Start tråder for håndering av dokumentet (spøkelsestråd):
            Thread thread = new Thread(new ThreadStart(ProcessFile));
            thread.Start();
        }

        /// <summary>
        /// A FileParserDataException moves the file to the error directory; any other failure,
        /// including from the database, is logged and leaves the file in place.
        /// </summary>
        public void ProcessFile()
        {
            try
            {
                // Gå fil, oversett til OrderData:
                Dictionary<HtermOrdre, List<HtermItem>> ordrer;
                HtermImport import;
                // The file is closed before saving so it can be deleted afterwards.
                using (Stream reader = new FileStream(FileName, FileMode.Open, FileAccess.Read))
                {
                    ordrer = Parser.Parse(reader, out import);
                    reader.Close();
                }

                // Lagre i Cordel:
                Saver.SaveToCordel(ordrer, import);

                // Slett filen
                File.Delete(FileName);
            }
            catch (FileParserDataException e)
            {
                Settings.logger.Write("Exception ved parsing av fil: " + e.Message, Logger.LogLevelError);
                if (File.Exists(FileName))
                {
                    // Flytt filen til feilkatalogen og gi den et navn
                    string newFileName = "ImportError_" + System.DateTime.Now.ToString("ddMMyyyy_HHmmss") + ".dat";
                    newFileName = Path.Combine(Settings.GetErrorDirectory(), newFileName);
                    try
                    {
                        // Copy then delete; if delete fails the file stays and a copy already
                        // exists in the error directory.
                        File.Copy(FileName, newFileName);
                        File.Delete(FileName);
                        Settings.logger.Write("Feilfil flyttet til: " + newFileName, Logger.LogLevelDebug);
                    }
                    catch (System.Exception e2)
                    {
                        Settings.logger.Write("Exception ved kopiering av feilfil: " + e2.Message, Logger.LogLevelError);
                    }
                }
            }
            catch (System.Exception e)
            {
                Settings.logger.Write("Exception ved behandling av fil: " + e.Message, Logger.LogLevelError);
            }
        }
    }

    public class FileHandlerException : System.Exception
    {
    }
}
