using System;
using CordelDBLink;
using Logging;
using System.Collections.Generic;
using HTServerServer;

namespace HTServer
{
    /// <summary>
    /// Base saver: lets a subclass adjust orders and import header, then writes everything under
    /// Cordel.Mutex.
    /// </summary>
    public class CordelSaver
    {
        public virtual void SaveToCordel(Dictionary<HtermOrdre, List<HtermItem>> ordrer, HtermImport import)
        {
            // Preparation runs outside the lock and changes the passed objects in place.
            PrepareOrders(ordrer);
            PrepareImport(import);
            // All database writes share one lock because file handlers run on their own threads
            // alongside terminal clients.
            lock (Cordel.Mutex)
            {
                Settings.logger.Write("CordelSaver: Lagrer data i Cordeldatabasen.", Logger.LogLevelDebug);
                Cordel.SaveToDb(ordrer, import);
            }
        }

        /// <summary>
        /// Default does nothing; the orders are stored as parsed.
        /// </summary>
        protected virtual void PrepareOrders(Dictionary<HtermOrdre, List<HtermItem>> ordrer)
        {
            // Modifiserer ordrene som kommer inn, eksempel: sett annen type
        }

        protected virtual void PrepareImport(HtermImport import)
        {
            // Satt default verdier på import ettersom filen ikke inneholder disse verdier
        }
    }


    /// <summary>
    /// Marks every order as a standard order and sets the same import code and type as the other
    /// savers.
    /// </summary>
    public class CordelSaverStandard : CordelSaver
    {
        protected override void PrepareOrders(Dictionary<HtermOrdre, List<HtermItem>> orders)
        {
            Settings.logger.Write("CordelSaverStandard: Forbereder lagring av ordrer i Cordel.", Logger.LogLevelDebug);
            foreach (var pair in orders)
            {
                pair.Key.Type = HtermOrdre.TypeStandard;
            }
        }

        protected override void PrepareImport(HtermImport import)
        {
            import.IdKode = 346;    // Denne ønskes brukt já (Idkode = Link til Imp og Exp oppsetter i Cordel F2/F3)...
            import.Type = 12;
        }
    }

    /// <summary>
    /// Order saver: clears OrdreNr so Cordel assigns its own number.
    /// </summary>
    public class CordelSaverBestilling : CordelSaver
    {
        protected override void PrepareOrders(Dictionary<HtermOrdre, List<HtermItem>> orders)
        {
            Settings.logger.Write("CordelSaverBestilling: Forbereder lagring av bestilling i Cordel.", Logger.LogLevelDebug);
            foreach (var pair in orders)
            {
                pair.Key.Type = HtermOrdre.TypeBestilling;
                pair.Key.OrdreNr = 0;           // Vi slipper å sette kundens ordreref, kunden ønsker å se vårt ordrenr
            }
        }

        protected override void PrepareImport(HtermImport import)
        {
            import.IdKode = 346;    // Denne ønskes brukt já (Idkode = Link til Imp og Exp oppsetter i Cordel F2/F3)...
            import.Type = 12;
        }
    }

    /// <summary>
    /// Pickup order saver; the steps must run in the order shown, since OrdreNr is copied before
    /// being zeroed.
    /// </summary>
    public class CordelSaverHenteordre : CordelSaver
    {
        protected override void PrepareOrders(Dictionary<HtermOrdre, List<HtermItem>> orders)
        {
            Settings.logger.Write("CordelSaverHenteordre: Forbereder lagring av henteordre i Cordel.", Logger.LogLevelDebug);
            foreach (var pair in orders)
            {
                // Henteordre skal alltid settes til type HtermOrdre.TypeHenteordre:
                pair.Key.Type = HtermOrdre.TypeHenteordre;
                // Flytt hentefasilitetens ordrenr til KundeOrdreRef for å få gjenkjennelse hos kunde:
                pair.Key.KundeOrdreRef = pair.Key.OrdreNr.ToString();
                // Nulstill ordrenr for å få Cordel til å tilordne henteordre et nytt nr:
                pair.Key.OrdreNr = 0;
                // Flytt hentefasilitetens linjenr til KundeLinjeRef for å få gjenkjennelse hos kunde:
                foreach (var item in pair.Value)
                {
                    // Rebuilt from scratch each time; example with ref "512" and PunktNr "7" gives
                    // "O512:J7".
                    item.KundeLinjeRef = "";
                    if (pair.Key.KundeOrdreRef.Length > 0)
                        item.KundeLinjeRef = item.KundeLinjeRef + "O" + pair.Key.KundeOrdreRef;
                    // PunktNr must not be null here, or Length throws.
                    if (item.PunktNr.Length > 0)
                        item.KundeLinjeRef = item.KundeLinjeRef + (item.KundeLinjeRef.Length > 0 ? ":" : "") + "J" + item.PunktNr;
                }
            }
        }

        protected override void PrepareImport(HtermImport import)
        {
            import.IdKode = 346;    // Denne ønskes brukt já (Idkode = Link til Imp og Exp oppsetter i Cordel F2/F3)...
            import.Type = 12;
        }
    }

    /// <summary>
    /// Same order type as CordelSaverBestilling but keeps the parsed OrdreNr; the log text is
    /// shared with that class.
    /// </summary>
    class CordelSaverHHOrdre : CordelSaver
    {
        //Her settes default ordretype HtermOrdre.TypeBestilling som default.
        protected override void PrepareOrders(Dictionary<HtermOrdre, List<HtermItem>> orders)
        {
            Settings.logger.Write("CordelSaverBestilling: Forbereder lagring av bestilling i Cordel.", Logger.LogLevelDebug);
            foreach (var pair in orders)
            {
                pair.Key.Type = HtermOrdre.TypeBestilling;
            }
        }

        protected override void PrepareImport(HtermImport import)
        {
            import.IdKode = 346;    // Denne ønskes brukt já (Idkode = Link til Imp og Exp oppsetter i Cordel F2/F3)...
            import.Type = 12;
        }
    }

    /// <summary>
    /// Invoice notes bypass PrepareOrders and PrepareImport entirely and use a separate database
    /// call.
    /// </summary>
    public class CordelSaverNotatLinje : CordelSaver
    {
        public override void SaveToCordel(Dictionary<HtermOrdre, List<HtermItem>> ordrer, HtermImport import)
        {
            lock (Cordel.Mutex)
            {
                Cordel.SaveNotatLinjerToDb(ordrer, import);
            }
        }
    }
}
