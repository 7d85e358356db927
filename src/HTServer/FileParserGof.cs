/*
 * Parses a line-based transfer format of numeric codes into pickup orders. The first line must
 * read 0, the second gives the import id code and the third a remark. After that, each record runs
 * from a line reading 1 to a line whose first four characters read 2. Each field line in between
 * is a four-digit field code followed by its value. Each record yields one order and one item,
 * grouped through EqualHtermOrdre.
 */
using System;
using CordelDBLink;
using System.IO;
using System.Collections.Generic;
using System.Globalization;

namespace HTServer
{
    public class FileParserGof : IFileParser
    {
        //Konstanter for linjetyper på filen.
        private const int StartOverforing = 0;
        private const int SluttOverforing = 9999;
        private const int StartLinje = 1;
        private const int SluttLinje = 2;

        // Konstanter for feltene som kommer fra utstyret.
        private const int ordrenr = 1000;
        private const int ansatt = 1001;
        private const int jobb = 1002;
        private const int lager = 1003;
        private const int dato = 1004;
        private const int varenr = 2000;
        private const int antall = 2001;

        //  Konstanter for hvordan impexp. verdiene skal settes;
        public const int ImportTypeOrdre = 13;
        public const int ImportTypeBestilling = 29;
        public const int ImportTypeKontantnota = 90;
        public const int ImportTypeLagertelling = 59;
        public const int ImportTypeTilbud = 25;
        public const int ImportTypeHentelager = 297;     // Hentelager


        public Dictionary<HtermOrdre, List<HtermItem>> Parse(Stream stream, out HtermImport import)
        {
            // Read file
            stream.Position = 0;
            StreamReader sr = new StreamReader(stream);
            string sData = sr.ReadToEnd();

            //første siffer skal være 0
            //neste verdi settes i impexp
            string[] lData = sData.Split(new char[] { '\n' });   // '\n' = LF = 0x0A

            if (lData.Length == 0 || int.Parse(lData[0]) != StartOverforing)
                throw new FileParserDataException();

            import = new HtermImport();
            // The code is stored 3000 higher in the file: a second line of 3346 gives IdKode 346,
            // and a non-numeric line gives -3000.
            int.TryParse(lData[1], out import.IdKode);
            import.IdKode -= 3000;
            import.Merknad = lData[2];

            Dictionary<HtermOrdre, List<HtermItem>> RegisterteOrdrer = new Dictionary<HtermOrdre, List<HtermItem>>(new EqualHtermOrdre());
            // Read once, so every order from one file carries the same AutofaktDate.
            DateTime aDate = DateTime.Now;

            // Starter leseteller med 3 da de tre første linjene ikke inneholder noe bruk for oss
            for (int lPos = 3; lPos < lData.Length; lPos++)
            {
                //Ser om linjen er en linje med start eller slutt taggen som stående for seg selv
                int lLinjeType = 0;
                // Only a line whose whole value is 1 opens a record; other lines between records,
                // such as a closing 9999, are skipped.
                if (int.TryParse(lData[lPos], out lLinjeType) && lLinjeType == StartLinje)
                {
                    HtermOrdre ordre = new HtermOrdre();
                    ordre.AutofaktDate = aDate;
                    ordre.Type = HtermOrdre.TypeHenteordre;
                    // The loop below starts on the record's own opening line, whose code 1 matches
                    // no case. It stops with lPos on the closing line, which the for loop then
                    // steps past. A line whose first four characters are not numeric also ends the
                    // record and is skipped.
                    HtermItem item = new HtermItem();

                    //ser om hele delen som er koblet til første ordinære feltet er lik slutten av linje(2)
                    while (int.TryParse(lData[lPos].Substring(0, 4), out lLinjeType) && lLinjeType != SluttLinje)
                    {
                        // fjerner den delen av verdien som tilhører Felttype delen
                        string lVerdi = "";
                        if (lData[lPos].Length > 4)
                        {
                            // A field line such as 2000ABC12 splits into code 2000 (varenr) and
                            // value ABC12; a bare four-digit line gives an empty value.
                            lVerdi = lData[lPos].Substring(4, lData[lPos].Length - 4);
                        }

                        switch (lLinjeType)
                        {
                            case ordrenr:
                                ordre.OrdreNr = 0;
                                // TryParse writes 0 on failure, so an unreadable number leaves 0
                                // rather than aborting the file.
                                int.TryParse(lVerdi, out ordre.OrdreNr);
                                break;
                            case ansatt:
                                ordre.MedarbNr = 0;
                                int.TryParse(lVerdi, out ordre.MedarbNr);
                                break;
                            case jobb:
                                // jobb, lager and dato fill the item, while ordrenr and ansatt
                                // fill the order; CordelSaverHenteordre later turns OrdreNr and
                                // PunktNr into customer references.
                                item.PunktNr = lVerdi;
                                break;
                            case lager:
                                item.LagerId = 0;
                                short.TryParse(lVerdi, out item.LagerId);
                                break;
                            case dato:
                                DateTime.TryParseExact(lVerdi, @"dd.MM.yyHH\:mm\:ss", CultureInfo.InvariantCulture, DateTimeStyles.None ,out item.Dato);
                                break;
                            case varenr:
                                item.VareNr = lVerdi;
                                break;
                            case antall:
                                item.Antall = 0;
                                // Quantity needs a decimal point: 2.5 gives 2.5, while 2,5 leaves
                                // 0.
                                double.TryParse(lVerdi, NumberStyles.Float, CultureInfo.InvariantCulture, out item.Antall);
                                break;
                        }
                        lPos++;
                    }
                    if (!RegisterteOrdrer.ContainsKey(ordre))
                    {
                        RegisterteOrdrer.Add(ordre, new List<HtermItem>());
                    }
                    // Equal orders collect all their items under the first order instance; the
                    // saver resets OrdreNr only after this grouping has used it.
                    RegisterteOrdrer[ordre].Add(item);
                }
            }
            return RegisterteOrdrer;
        }

        public bool CheckFormat(StreamReader sr)
        {
            sr.BaseStream.Position = 0;
            sr.DiscardBufferedData();
            bool found = false;
            string line = sr.ReadLine();
            // ReadLine strips the line ending, so the first line must be exactly 0000.
            if (line == "0000")
            {
                found = true;
            }
            return found;
        }
    }
}
