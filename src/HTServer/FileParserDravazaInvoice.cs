/*
 * Turns a semicolon-separated project invoice export into orders whose items hold text only. Parse
 * skips the header and groups lines by order the same way as the cost parser. ParseLine packs the
 * invoice number, date, amount and text into one item description. FileHandlerFactory pairs this
 * format with CordelSaverNotatLinje.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CordelDBLink;
using System.Globalization;



namespace HTServer
{
    public class FileParserDravazaInvoice : IFileParser
    {
        public Dictionary<HtermOrdre,List<HtermItem>> Parse(Stream stream, out HtermImport import)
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
                    ParseLine(line, out ordre, out item);
                    
                    if (!ordrer.ContainsKey(ordre))
                    {
                        ordrer.Add(ordre, new List<HtermItem>());
                    }
                    ordrer[ordre].Add(item);
                }
            }

            return ordrer;
        }

        private void ParseLine(string line, out HtermOrdre ordre, out HtermItem item){
            ordre = new HtermOrdre();
            item = new HtermItem();
            try
            {
                string[] fields = line.Split(';');

                string[] ordrenr = fields[0].Split('-');
                ordre.OrdreNr = int.Parse(ordrenr[0]);    //PROJID utenom initialer og -nr
                ordre.OrdreNr += 10000000;                  //PROJID ... høyere enn gammelt systems ordrenr

                // Field positions follow the header: 8 PROJINVOICEID, 10 AMOUNT, 11 INVOICEDATE,
                // 12 TXT.
                string fakturanr = fields[8];               //PROJINVOICEID
                // nb-NO reads a decimal comma, so 1234,50 gives 1234.5.
                double beløp = Double.Parse(fields[10], CultureInfo.CreateSpecificCulture("nb-NO"));             //AMOUNT
                string melding = fields[12];                //TXT
                DateTime fakturadato = DateTime.Parse(fields[11], CultureInfo.CreateSpecificCulture("nb-NO"));   //INVOICEDATE

                // Only Beskrivelse is set on the item. The amount and date are formatted with the
                // current culture, and Date drops the time of day, leaving midnight.
                item.Beskrivelse = string.Format("Fakturanr: {0}, Dato: {1}, Eks/mva: {2}, {3}", fakturanr, fakturadato.Date, beløp, melding);

            }
            catch (Exception)
            {
                // Any failing field aborts the whole file before anything is saved.
                throw new FileParserDataException();
            }
        }

        public bool CheckFormat(StreamReader sr)
        {
            sr.BaseStream.Position = 0;
            sr.DiscardBufferedData();
            bool found = false;
            string line = sr.ReadLine();
            // Only the start of the first line must match, so files with extra columns are still
            // accepted.
            if (line.StartsWith("PROJID;DIMENSION;DIMENSION2_;DIMENSION3_;TAXGROUPID;DATAAREAID;RECID;RECVERSION;PROJINVOICEID;TRANSID;AMOUNT;INVOICEDATE;TXT;CURRENCYID;TAXITEMGROUPID;TRANSDATE;TAXWRITECODE;TAXAMOUNT;AMOUNTMST;REFRECID;WIPPERIOD;DEL_CORRECTIVEREASON;EINVOICEACCOUNTCODE;NAV_MARK;NAV_DRAWTRANS"))
            {
                found = true;
            }
            return found;
        }
    }
}
