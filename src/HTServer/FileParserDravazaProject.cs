using CordelDBLink;

namespace HTServer
{
    /// <summary>
    /// Accounting project export: each row is an order with its customer and the project's name.
    /// </summary>
    public class FileParserDravazaProject : FileParserDravaza
    {
        protected override string Header
        {
            get { return ProjectColumns + "NAME;CUSTACCOUNT"; }
        }

        protected override void ParseLine(string[] fields, out HtermOrdre ordre, out HtermItem item)
        {
            ordre = ProjectOrder(fields[0]);
            ordre.KundeOrdreRef = fields[8];                                           //NAME
            ordre.Kunde = new HtermKunde() { KundeNr = int.Parse(fields[9]) };         //CUSTACCOUNT
            item = null;
        }
    }
}
