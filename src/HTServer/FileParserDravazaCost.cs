/*
 * Turns a semicolon-separated cost export, recognised by its header, into orders that each carry a
 * list of items. Parse skips the header and sends each later line through ParseLine, which builds
 * a fresh order and item. Lines whose orders EqualHtermOrdre treats as equal share one list, keyed
 * by the first such order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CordelDBLink;
using System.Globalization;



namespace HTServer
{
    public class FileParserDravazaCost : IFileParser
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

                // Only the part before the first hyphen is the number, and it is offset by ten
                // million: PROJID 12345-AB-1 becomes order 10012345.
                string[] ordrenr = fields[0].Split('-');
                ordre.OrdreNr = int.Parse(ordrenr[0]);         //PROJID utenom initialer og -nr
                ordre.OrdreNr += 10000000;
                //serienr ignoreres

                // Varenr kan inneholde bokstaver, og må da opprettes som js varenr:
                item.VareNr = "div";
                // Every cost line gets item number div and post type PT_VARE; no item number is
                // read from the file.
                item.PostType = HtermItem.PT_VARE;

                item.Beskrivelse = fields[11];              //TXT
                // Fields 11 to 14 are TXT, QTY, COSTPRICE and SALESPRICE in the header; nb-NO uses
                // a decimal comma, so 2,5 parses as 2.5.
                item.Antall = Double.Parse(fields[12], CultureInfo.CreateSpecificCulture("nb-NO"));          //.Antall (QTY)
                item.Selvkost = Double.Parse(fields[13], CultureInfo.CreateSpecificCulture("nb-NO"));        //.Selvkost (COSTPRICE)
                item.Pris = Double.Parse(fields[14], CultureInfo.CreateSpecificCulture("nb-NO"));            //.Pris (SALESPRICE)
            }
            catch (Exception)
            {
                // Any failure, such as a short line, a blank line or a non-numeric field, aborts
                // the whole file before anything is saved, and FileHandler then moves it to the
                // error directory.
                throw new FileParserDataException();
            }
        }

        public bool CheckFormat(StreamReader sr)
        {
            sr.BaseStream.Position = 0;
            sr.DiscardBufferedData();
            bool found = false;
            string line = sr.ReadLine();
            // Only the start of the first line must match, so extra trailing columns are still
            // accepted.
            if (line.StartsWith("PROJID;DIMENSION;DIMENSION2_;DIMENSION3_;TAXGROUPID;DATAAREAID;RECID;RECVERSION;CATEGORYID;LINEPROPERTYID;TRANSDATE;TXT;QTY;COSTPRICE;SALESPRICE;LEDGERSTATUSCOST;LEDGERSALESPOSTED;TRANSID;CURRENCYID;TAXITEMGROUPID;LEDGERSALESAMOUNT;DEL_ADJUSTMENT;WIPPERIOD;COSTPRICECURRENCY;CURRENCYIDCOST;VOUCHERJOURNAL;COSTAMOUNTLEDGER;EMPLID;INVESTMENTTAXAMOUNTMST;NAV_TRANSDATE;NAV_TRANS2HL;DEL_ORIGIN;TRANSSTATUS;ACTIVITYNUMBER;TRANSACTIONORIGIN;TRANSIDREF;ADJREFTRANSID;NAV_REVERSEREFJOURNALID;NAV_REVERSEMARK;NAV_REFRECID;NAV_DIFFLOCK;NAV_CONSIDERPER;NAV_TXT;NAV_HOURCOSTNOTES;NAV_HOURSCERTIFIED;DEL_REFRECID;NAV_JOURNALTRANSDATE;NAV_LEDGERJOURNALTRANSREFRECID;NAV_VENDACCOUNT"))
            {
                found = true;
            }
            return found;
        }
    }
}
