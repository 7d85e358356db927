/*
 * Reads the item export: each row after the header becomes one goods line on the order that
 * ProjectOrder derives from PROJID, and the base Parse groups those lines per order.
 */
using System;
using CordelDBLink;

namespace HTServer
{
    /// <summary>
    /// Accounting item export: one goods line per row.
    /// </summary>
    public class FileParserDravazaItem : FileParserDravaza
    {
        protected override string Header
        {
            get { return ProjectColumns + "ITEMID;TXT;QTY;COSTPRICE;SALESPRICE"; }
        }

        protected override void ParseLine(string[] fields, out HtermOrdre ordre, out HtermItem item)
        {
            ordre = ProjectOrder(fields[0]);
            item = new HtermItem();
            item.PostType = HtermItem.PT_VARE;
            item.VareNr = fields[8];                                   //ITEMID
            item.Beskrivelse = fields[9];                              //TXT
            // nb-NO reads a decimal comma, so "12,5" gives 12.5; a field it cannot read throws,
            // and Parse turns that into FileParserDataException.
            item.Antall = Double.Parse(fields[10], Norsk);             //QTY
            item.Selvkost = Double.Parse(fields[11], Norsk);           //COSTPRICE
            item.Pris = Double.Parse(fields[12], Norsk);               //SALESPRICE
        }
    }
}
