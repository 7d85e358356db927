/*
 * Watches the folder and filter from Settings. For each created file, FileCreated runs on the
 * watcher's event thread, asks FileHandlerFactory for a handler for the path and starts it with
 * ProcessFileAsync. Failures to create a handler are only logged here.
 */
using System.IO;
using System.Threading;
using HTServerServer;
using Logging;

namespace HTServer
{
    /// <summary>
    /// Watches the configured folder and hands each new file to a FileHandler; blocks the calling
    /// thread until it is aborted.
    /// </summary>
    public class FolderWatcher
    {
        public void StartWathcer()
        {
            using (FileSystemWatcher watcher = new FileSystemWatcher(Settings.GetWatcherPath(), Settings.GetWatcherFilter()))
            {
                watcher.Created += FileCreated;
                watcher.EnableRaisingEvents = true;
                Settings.logger.Write("FolderWatcher: Overvåker " + Settings.GetWatcherPath(), Logger.LogLevelNotice);

                // Keeps the watcher inside the using block; leaving it would dispose the watcher
                // and stop the Created events.
                Thread.Sleep(Timeout.Infinite);
            }
        }

        private void FileCreated(object sender, FileSystemEventArgs e)
        {
            Settings.logger.Write("FolderWatcher: Ny fil: " + e.FullPath, Logger.LogLevelDebug);
            try
            {
                FileHandlerFactory.CreateHandlerFromFile(e.FullPath).ProcessFileAsync();
            }
            catch (CreateFileHandlerException ex)
            {
                // Only logged; nothing here moves or deletes the file.
                Settings.logger.Write("FolderWatcher: Ukjent format på fil " + e.FullPath + ": " + ex.Message, Logger.LogLevelError);
            }
            catch (FileHandlerException)
            {
                Settings.logger.Write("FolderWatcher: Filen finnes ikke: " + e.FullPath, Logger.LogLevelError);
            }
        }
    }
}
