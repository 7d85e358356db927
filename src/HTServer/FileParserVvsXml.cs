/*
 * Reads an XML order file into orders keyed by order number, each with its goods lines.
 * CheckFormat looks only at the name of the root element. Parse then loads the whole document, so
 * an error while loading or converting any value becomes FileParserDataException and no partial
 * result is returned. The import record comes back as a new HtermImport with nothing set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using CordelDBLink;

namespace HTServer
{
    /// <summary>
    /// XML order file: a VvsOrdrer root with Ordre elements (OrdreNr, KundeNr, KundeOrdreRef) that
    /// hold Linje elements (VareNr, Beskrivelse, Antall, Pris); amounts use a decimal point.
    /// </summary>
    public class FileParserVvsXml : IFileParser
    {
        /// <summary>
        /// Compared in CheckFormat with the local name of the document's first element.
        /// </summary>
        private const string RootElement = "VvsOrdrer";

        public Dictionary<HtermOrdre, List<HtermItem>> Parse(Stream stream, out HtermImport import)
        {
            import = new HtermImport();
            Dictionary<HtermOrdre, List<HtermItem>> ordrer = new Dictionary<HtermOrdre, List<HtermItem>>(new EqualHtermOrdre());

            // Rewinds, so loading starts at the beginning whatever position earlier reads left the
            // stream at.
            stream.Position = 0;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(stream);
                // A relative name in SelectNodes matches only direct children, so only Ordre
                // elements right under the root are read.
                foreach (XmlElement ordreElement in doc.DocumentElement.SelectNodes("Ordre"))
                {
                    HtermOrdre ordre = new HtermOrdre();
                    // A missing attribute gives an empty string from GetAttribute, which int.Parse
                    // rejects, so the whole file fails.
                    ordre.OrdreNr = int.Parse(ordreElement.GetAttribute("OrdreNr"));
                    ordre.Kunde = new HtermKunde() { KundeNr = int.Parse(ordreElement.GetAttribute("KundeNr")) };
                    ordre.KundeOrdreRef = ordreElement.GetAttribute("KundeOrdreRef");

                    // Keys are equal by OrdreNr, so a second Ordre element with the same number
                    // adds its lines to the first element's list, and its own customer and
                    // reference are dropped.
                    if (!ordrer.ContainsKey(ordre))
                    {
                        ordrer.Add(ordre, new List<HtermItem>());
                    }
                    foreach (XmlElement linje in ordreElement.SelectNodes("Linje"))
                    {
                        ordrer[ordre].Add(ParseLine(linje));
                    }
                }
            }
            catch (Exception)
            {
                throw new FileParserDataException();
            }

            return ordrer;
        }

        private HtermItem ParseLine(XmlElement linje)
        {
            HtermItem item = new HtermItem();
            item.PostType = HtermItem.PT_VARE;
            item.VareNr = linje.GetAttribute("VareNr");
            item.Beskrivelse = linje.GetAttribute("Beskrivelse");
            // Invariant culture, so the decimal point is what marks decimals: "12.5" gives 12.5.
            item.Antall = Double.Parse(linje.GetAttribute("Antall"), CultureInfo.InvariantCulture);
            item.Pris = Double.Parse(linje.GetAttribute("Pris"), CultureInfo.InvariantCulture);
            return item;
        }

        public bool CheckFormat(StreamReader sr)
        {
            sr.BaseStream.Position = 0;
            // Without this the reader would go on returning text it had already buffered from the
            // old position.
            sr.DiscardBufferedData();
            bool found = false;
            try
            {
                XmlReader reader = XmlReader.Create(sr);
                // MoveToContent skips the XML declaration, whitespace and comments, so found is
                // true only when the first element is VvsOrdrer; malformed XML is caught and gives
                // false.
                found = reader.MoveToContent() == XmlNodeType.Element && reader.LocalName == RootElement;
            }
            catch (XmlException)
            {
            }
            return found;
        }
    }
}
