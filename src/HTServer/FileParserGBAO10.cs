using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using CordelDBLink;

namespace HTServer
{
    /// <summary>
    /// Semicolon file, one order line per row; rows sharing an order as judged by EqualHtermOrdre
    /// are grouped.
    /// </summary>
    class FileParserGBAO10 : IFileParser
    {
        public Dictionary<HtermOrdre, List<HtermItem>> Parse(Stream stream, out HtermImport import)
        {
            import = new HtermImport();
            // The comparer decides which rows end up as one order.
            Dictionary<HtermOrdre, List<HtermItem>> ordrer = new Dictionary<HtermOrdre, List<HtermItem>>(new EqualHtermOrdre());

            stream.Position = 0;
            using (StreamReader sr = new StreamReader(stream))
            {
                string line;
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

        /*
            0) Linjetype som alltid skal være GBAO10
            1) Ordrenr som settes så lenge for forrige verdier er like
            2) KundeNr som settes så lenge for forrige verdier er like
            3) Lageransvarlig
            4) Kjøreseddel
            5) Levert fra
            6) Levert til
            7) Kundens ordrenr.
            8) Kunde navn
            9) Kunde adr
            10) Kunde adr2
            11) Kunde postnr
            12) Kunde sted
            16) Vare og arbeidsnr
            17) Beskrivelse
            18) Antall
            19) Pris
            20) Ordretype.
        */
        public void ParseLine(string line, out HtermOrdre ordre, out HtermItem item)
        {
            ordre = new HtermOrdre();
            item = new HtermItem();
            try
            {
                string[] fields = line.Split(';');
                // A missing or non-numeric field anywhere in a row fails the whole file.
                ordre.OrdreNr = int.Parse(fields[1]);
                ordre.Kunde = new HtermKunde() { KundeNr = int.Parse(fields[2]) };
                ordre.KundeOrdreRef = fields[7];

                // Varenr kan inneholde bokstaver, og må da opprettes som js varenr:
                item.VareNr = fields[16];
                // Skal js settes postype timepris må varenr være mindre en tallet 1000, ..
                try
                {
                    // Example: "250" gives a time line, "1500" a goods line, "A12" falls to the
                    // catch and a goods line.
                    int value = int.Parse(item.VareNr);
                    if (value < 1000)
                    {
                        item.PostType = HtermItem.PT_TIME;
                    }
                    else
                    {
                        item.PostType = HtermItem.PT_VARE;
                    }
                }
                catch (FormatException)
                {
                    // Referanser til andre en varenr = settes til postype felles
                    item.PostType = HtermItem.PT_VARE;
                }

                item.Beskrivelse = fields[17];
                // Invariant culture, so decimals must use a point, as in "2.5".
                item.Antall = Double.Parse(fields[18], System.Globalization.CultureInfo.InvariantCulture);
                item.Pris = Double.Parse(fields[19], System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                throw new FileParserDataException();
            }
        }

        /// <summary>
        /// Matches if either of the first two lines starts with GBAO10.
        /// </summary>
        public bool CheckFormat(StreamReader sr)
        {
            sr.BaseStream.Position = 0;
            sr.DiscardBufferedData();
            bool found = false;
            for (int lineCount = 0; lineCount < 2; lineCount++)
            {
                string line = sr.ReadLine();
                if (line != null && line.StartsWith("GBAO10"))
                {
                    found = true;
                }
            }
            return found;
        }
    }
}
