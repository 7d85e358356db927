using System;
using System.Collections.Generic;
using System.IO;
using CordelDBLink;

namespace HTServer
{
    /// <summary>
    /// Semicolon export with one header row: the header decides the format, and each row after it
    /// is parsed by ParseLine and grouped per order.
    /// </summary>
    public abstract class FileParserSemicolonFile : IFileParser
    {
        protected abstract string Header { get; }

        public Dictionary<HtermOrdre, List<HtermItem>> Parse(Stream stream, out HtermImport import)
        {
            import = new HtermImport();
            Dictionary<HtermOrdre, List<HtermItem>> ordrer = new Dictionary<HtermOrdre, List<HtermItem>>(new EqualHtermOrdre());

            stream.Position = 0;
            using (StreamReader sr = new StreamReader(stream))
            {
                string line = sr.ReadLine();    // Kutt overskriftslinje
                while ((line = sr.ReadLine()) != null)
                {
                    HtermOrdre ordre;
                    HtermItem item;
                    try
                    {
                        ParseLine(line.Split(';'), out ordre, out item);
                    }
                    catch (Exception)
                    {
                        throw new FileParserDataException();
                    }

                    if (!ordrer.ContainsKey(ordre))
                    {
                        ordrer.Add(ordre, new List<HtermItem>());
                    }
                    // A row that only describes its order gives no line.
                    if (item != null)
                    {
                        ordrer[ordre].Add(item);
                    }
                }
            }

            return ordrer;
        }

        protected abstract void ParseLine(string[] fields, out HtermOrdre ordre, out HtermItem item);

        public bool CheckFormat(StreamReader sr)
        {
            sr.BaseStream.Position = 0;
            sr.DiscardBufferedData();
            string line = sr.ReadLine();
            return line.StartsWith(Header);
        }
    }
}
