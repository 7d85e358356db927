// Stand-in for the Cordel business database and its link library, which cannot be had here.
// The database is the folder given to OpenDB; orders, order lines and note lines are kept in it
// as semicolon-separated rows in Ordre.txt, Linje.txt and Notat.txt.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Logging;

namespace CordelDBLink
{
    public static class Cordel
    {
        public static readonly object Mutex = new object();

        private static string dbPath;
        private static Logger logger;

        // Answers 0 when the database folder exists.
        public static int OpenDB(string path)
        {
            if (!Directory.Exists(path))
            {
                return 1;
            }
            dbPath = path;
            return 0;
        }

        public static void CloseDB()
        {
            dbPath = null;
        }

        public static void SetLogger(Logger log)
        {
            logger = log;
        }

        public static void SaveToDb(Dictionary<HtermOrdre, List<HtermItem>> ordrer, HtermImport import)
        {
            string path = OpenPath();
            StringBuilder ordreRader = new StringBuilder();
            StringBuilder linjeRader = new StringBuilder();
            List<int> lagret = new List<int>();
            int nesteNr = NesteOrdreNr(path);
            foreach (var pair in ordrer)
            {
                HtermOrdre ordre = pair.Key;
                // Cordel gives its own number to an order that comes without one.
                int ordreNr = ordre.OrdreNr != 0 ? ordre.OrdreNr : nesteNr++;
                ordreRader.AppendLine(Row(ordreNr, ordre.Type, ordre.Kunde != null ? ordre.Kunde.KundeNr : 0, ordre.KundeOrdreRef,
                    ordre.MedarbNr, ordre.AutofaktDate, import.IdKode, import.Type, import.Merknad));
                foreach (HtermItem item in pair.Value)
                {
                    linjeRader.AppendLine(Row(ordreNr, item.PostType, item.VareNr, item.Beskrivelse, item.Antall, item.Pris,
                        item.Selvkost, item.LagerId, item.PunktNr, item.Dato, item.KundeLinjeRef));
                }
                lagret.Add(ordreNr);
            }
            Append(path, "Ordre.txt", ordreRader);
            Append(path, "Linje.txt", linjeRader);
            Log("Cordel: Lagret ordre " + string.Join(", ", lagret));
        }

        public static void SaveNotatLinjerToDb(Dictionary<HtermOrdre, List<HtermItem>> ordrer, HtermImport import)
        {
            string path = OpenPath();
            StringBuilder notatRader = new StringBuilder();
            foreach (var pair in ordrer)
            {
                foreach (HtermItem item in pair.Value)
                {
                    notatRader.AppendLine(Row(pair.Key.OrdreNr, item.Beskrivelse));
                }
            }
            Append(path, "Notat.txt", notatRader);
            Log("Cordel: Lagret notatlinjer på ordre " + string.Join(", ", ordrer.Keys.Select(o => o.OrdreNr)));
        }

        private static string OpenPath()
        {
            string path = dbPath;
            if (path == null)
            {
                throw new CordelDbLinkSaveException("Cordel-databasen er ikke åpen.");
            }
            return path;
        }

        // One above the highest order number stored.
        private static int NesteOrdreNr(string path)
        {
            string file = Path.Combine(path, "Ordre.txt");
            if (!File.Exists(file))
            {
                return 1;
            }
            return File.ReadAllLines(file).Select(l => int.Parse(l.Split(';')[0])).DefaultIfEmpty(0).Max() + 1;
        }

        private static string Row(params object[] values)
        {
            return string.Join(";", values.Select(v => v is DateTime ? ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                : Convert.ToString(v, CultureInfo.InvariantCulture)));
        }

        private static void Append(string path, string file, StringBuilder rows)
        {
            try
            {
                File.AppendAllText(Path.Combine(path, file), rows.ToString());
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new CordelDbLinkSaveException("Cordel: Feil ved lagring: " + ex.Message);
            }
        }

        private static void Log(string message)
        {
            if (logger != null)
            {
                logger.Write(message, Logger.LogLevelNotice);
            }
        }
    }

    public class CordelDbLinkSaveException : Exception
    {
        public CordelDbLinkSaveException(string message)
            : base(message)
        {
        }
    }
}
