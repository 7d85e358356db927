// Stand-in for the Cordel link library's order, line, import and customer records: only the
// fields and constants that the service uses.
using System;
using System.Collections.Generic;

namespace CordelDBLink
{
    public class HtermOrdre
    {
        public const int TypeStandard = 1;
        public const int TypeBestilling = 2;
        public const int TypeHenteordre = 3;

        public int OrdreNr;
        public int Type;
        public HtermKunde Kunde;
        public string KundeOrdreRef = "";
        public int MedarbNr;
        public DateTime AutofaktDate;
    }

    public class HtermItem
    {
        public const int PT_VARE = 1;
        public const int PT_TIME = 2;

        public int PostType;
        public string VareNr = "";
        public string Beskrivelse = "";
        public double Antall;
        public double Pris;
        public double Selvkost;
        public short LagerId;
        public string PunktNr = "";
        public DateTime Dato;
        public string KundeLinjeRef = "";
    }

    public class HtermImport
    {
        public int IdKode;
        public int Type;
        public string Merknad = "";
    }

    public class HtermKunde
    {
        public int KundeNr;
    }

    // Two orders with the same OrdreNr are one order.
    public class EqualHtermOrdre : IEqualityComparer<HtermOrdre>
    {
        public bool Equals(HtermOrdre x, HtermOrdre y)
        {
            return x.OrdreNr == y.OrdreNr;
        }

        public int GetHashCode(HtermOrdre ordre)
        {
            return ordre.OrdreNr;
        }
    }
}
