using System.Globalization;
using CordelDBLink;

namespace HTServer
{
    /// <summary>
    /// Accounting exports that start with the same project columns as the cost and invoice files;
    /// each table's own columns follow from field 8.
    /// </summary>
    public abstract class FileParserDravaza : FileParserSemicolonFile
    {
        protected const string ProjectColumns = "PROJID;DIMENSION;DIMENSION2_;DIMENSION3_;TAXGROUPID;DATAAREAID;RECID;RECVERSION;";

        protected static readonly CultureInfo Norsk = CultureInfo.CreateSpecificCulture("nb-NO");

        /// <summary>
        /// Example: "1234-AB-1" gives order 10001234, as in the cost and invoice files.
        /// </summary>
        protected static HtermOrdre ProjectOrder(string projId)
        {
            HtermOrdre ordre = new HtermOrdre();
            ordre.OrdreNr = int.Parse(projId.Split('-')[0]);     //PROJID utenom initialer og -nr
            ordre.OrdreNr += 10000000;
            return ordre;
        }
    }
}
