using System;
using System.Globalization;
using CordelDBLink;

namespace HTServer
{
    /// <summary>
    /// Semicolon export with its own header, one goods line per row; amounts use a decimal point.
    /// </summary>
    public class FileParserProresultTmc : FileParserSemicolonFile
    {
        protected override string Header
        {
            get { return "ORDRENR;KUNDENR;KUNDEREF;VARENR;TEKST;ANTALL;PRIS"; }
        }

        protected override void ParseLine(string[] fields, out HtermOrdre ordre, out HtermItem item)
        {
            ordre = new HtermOrdre();
            item = new HtermItem();

            // Each row repeats its order's fields; rows with the same ORDRENR become one order,
            // which keeps the first row's customer and reference.
            ordre.OrdreNr = int.Parse(fields[0]);                                      //ORDRENR
            ordre.Kunde = new HtermKunde() { KundeNr = int.Parse(fields[1]) };         //KUNDENR
            ordre.KundeOrdreRef = fields[2];                                           //KUNDEREF

            item.VareNr = fields[3];                                                   //VARENR
            item.PostType = HtermItem.PT_VARE;
            item.Beskrivelse = fields[4];                                              //TEKST
            // Invariant culture reads a comma as a thousands separator, so "2,5" gives 25, not
            // 2.5.
            item.Antall = Double.Parse(fields[5], CultureInfo.InvariantCulture);       //ANTALL
            item.Pris = Double.Parse(fields[6], CultureInfo.InvariantCulture);         //PRIS
        }
    }
}
