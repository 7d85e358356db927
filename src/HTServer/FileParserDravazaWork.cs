using System;
using CordelDBLink;

namespace HTServer
{
    /// <summary>
    /// Accounting hour export: one hour line per row, with the work category as item number.
    /// </summary>
    public class FileParserDravazaWork : FileParserDravaza
    {
        protected override string Header
        {
            get { return ProjectColumns + "CATEGORYID;TRANSDATE;TXT;QTY;COSTPRICE;SALESPRICE"; }
        }

        protected override void ParseLine(string[] fields, out HtermOrdre ordre, out HtermItem item)
        {
            ordre = ProjectOrder(fields[0]);
            item = new HtermItem();
            // An hour line: QTY is the number of hours, and the category stands in for an item
            // number.
            item.PostType = HtermItem.PT_TIME;
            item.VareNr = fields[8];                                   //CATEGORYID
            // Norwegian date order, day first: "05.03.2021" is 5 March 2021.
            item.Dato = DateTime.Parse(fields[9], Norsk);              //TRANSDATE
            item.Beskrivelse = fields[10];                             //TXT
            item.Antall = Double.Parse(fields[11], Norsk);             //QTY (timer)
            item.Selvkost = Double.Parse(fields[12], Norsk);           //COSTPRICE
            item.Pris = Double.Parse(fields[13], Norsk);               //SALESPRICE
        }
    }
}
