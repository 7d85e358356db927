/*
 * Downloads the URL every Interval milliseconds. When the answer is non-empty and differs from the
 * last one imported, it is written to a randomly named file in TmpDirectory and processed
 * synchronously by a handler from FileHandlerFactory. A file with a format no handler accepts is
 * moved to ErrorDirectory. Any other error in a round, whether in the download or the import, is
 * logged and the loop goes on.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using HTServerServer;
using Logging;

namespace HTServer
{
    /// <summary>
    /// Polls a URL and imports each new answer as a file; blocks the calling thread.
    /// </summary>
    public class HttpWatcher
    {
        private string Url;
        private string TmpDirectory;
        private string ErrorDirectory;
        /// <summary>
        /// In milliseconds, as Thread.Sleep takes it.
        /// </summary>
        private int Interval;
        /// <summary>
        /// Starts null, so the first non-empty answer is always imported; it is kept only in
        /// memory.
        /// </summary>
        private byte[] LastData;

        public HttpWatcher(string url, string tmpDirectory, string errorDirectory, int interval)
        {
            Url = url;
            TmpDirectory = tmpDirectory;
            ErrorDirectory = errorDirectory;
            Interval = interval;
        }

        public void StartWatcher()
        {
            Settings.logger.Write("HttpWatcher: Overvåker " + Url, Logger.LogLevelNotice);
            while (true)
            {
                try
                {
                    byte[] data;
                    using (WebClient client = new WebClient())
                    {
                        data = client.DownloadData(Url);
                    }
                    // Bare nye svar med innhold importeres:
                    if (data.Length > 0 && (LastData == null || !data.SequenceEqual(LastData)))
                    {
                        // Set before Import, so an answer whose import fails is not tried again
                        // while the server keeps returning the same bytes.
                        LastData = data;
                        Import(data);
                    }
                }
                catch (Exception ex)
                {
                    Settings.logger.Write("HttpWatcher: Feil ved henting eller import: " + ex.Message, Logger.LogLevelError);
                }
                Thread.Sleep(Interval);
            }
        }

        private void Import(byte[] data)
        {
            // A random name keeps one download from overwriting another in TmpDirectory.
            string fileName = Path.Combine(TmpDirectory, Path.GetRandomFileName());
            File.WriteAllBytes(fileName, data);
            Settings.logger.Write("HttpWatcher: Nedlastet til fil: " + fileName, Logger.LogLevelDebug);
            try
            {
                // Synchronous, so the next poll waits until this import is done.
                FileHandlerFactory.CreateHandlerFromFile(fileName).ProcessFile();
            }
            catch (CreateFileHandlerException)
            {
                // The file keeps its random name in ErrorDirectory; other exceptions from the
                // handler go to the catch in StartWatcher instead.
                string errorFileName = Path.Combine(ErrorDirectory, Path.GetFileName(fileName));
                File.Move(fileName, errorFileName);
                Settings.logger.Write("HttpWatcher: Ukjent format, fil flyttet til: " + errorFileName, Logger.LogLevelError);
            }
        }
    }
}
