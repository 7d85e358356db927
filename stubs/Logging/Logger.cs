// Stand-in for the Logging library, which cannot be had here: a logger that hands each message
// to the writers whose level takes it, and a writer that appends time-stamped lines to a file.
using System;
using System.Collections.Generic;
using System.IO;

namespace Logging
{
    public class Logger
    {
        public const int LogLevelError = 1;
        public const int LogLevelNotice = 2;
        public const int LogLevelDebug = 3;

        private readonly List<KeyValuePair<FileWriter, int>> writers = new List<KeyValuePair<FileWriter, int>>();

        public void AddLogWriter(FileWriter writer, int level)
        {
            lock (writers)
            {
                writers.Add(new KeyValuePair<FileWriter, int>(writer, level));
            }
        }

        // A writer gets the messages at its own level and the more serious ones.
        public void Write(string message, int level)
        {
            lock (writers)
            {
                foreach (var writer in writers)
                {
                    if (level <= writer.Value)
                    {
                        writer.Key.Write(message);
                    }
                }
            }
        }
    }

    public class FileWriter
    {
        private readonly string path;

        public FileWriter(string path)
        {
            this.path = path;
        }

        public void Write(string message)
        {
            File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
        }
    }
}
