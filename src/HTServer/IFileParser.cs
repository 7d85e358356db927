/*
 * Parser contract: turn a stream into item lists per order, or check a reader's format.
 */
using System.IO;
using System.Collections.Generic;
using CordelDBLink;

namespace HTServer
{
    public interface IFileParser
    {
        Dictionary<HtermOrdre, List<HtermItem>> Parse(Stream stream, out HtermImport import);
        bool CheckFormat(StreamReader sr);
    }
}
