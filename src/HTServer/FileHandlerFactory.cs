/*
 * Chooses a parser and a saver for an incoming file from its content. CreateHandlerFromFile waits,
 * opens the file read-only and lets ExtractFormat ask the parsers' CheckFormat methods in turn.
 * CreateFileHandler then puts the detected format's parser and a CordelSaver subclass into a
 * FileHandler. Detection closes the file again, so the handler reopens it later.
 */
using System;
using System.Threading;
using System.IO;

namespace HTServer
{
    public class FileHandlerFactory
    {
        public enum Format
        {
            Undefined,
            Gof,
            VvsXml,
            ProresultTmc,
            GBAO10,
            DravazaProject,
            DravazaWork,
            DravazaItem,
            DravazaCost,
            DravazaInvoice
        }

        public static FileHandler CreateHandlerFromFile(string fileName)
        {
            Format format = Format.Undefined;
            // A fixed one-second pause before the first open; if every attempt fails, the call
            // blocks about 1000 + 10 × 500 = 6000 ms.
            Thread.Sleep(1000);

            // Lukk fil, skjekk format:
            int tries = 10;
            bool success = false;
            // Up to 10 opens, 500 ms apart, while the file is still locked by its writer or empty.
            while (!success && tries-- > 0)
            {
                try
                {
                    using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                    {
                        format = ExtractFormat(fs);
                        success = true;
                        fs.Close();
                    }
                }
                catch (IOException)
                {
                    // FileNotFoundException is also an IOException, so a missing file is retried
                    // too; other exceptions, such as UnauthorizedAccessException, leave at once.
                    Thread.Sleep(500);
                }
            }
            if (tries <= 0 && !success)
            {
                throw new CreateFileHandlerException("Ingen tilgang til filen");
            }
            if (!success)
            {
                throw new CreateFileHandlerException("Klarte ikke finne format på filen");
            }

            // success only means the file was read; an unrecognised file reaches here as
            // Format.Undefined, and CreateFileHandler throws a CreateFileHandlerException with no
            // message.
            return CreateFileHandler(format, fileName);
        }

        private static Format ExtractFormat(FileStream fs)
        {
            Format format = Format.Undefined;

            fs.Position = 0;
            StreamReader sr = new StreamReader(fs);
            string line = sr.ReadLine();

            // An empty file is still being written: IOException lets the caller try again.
            if (line == null)
                throw new IOException("Filen er tom.");
            // Only the first line chooses between the XML check and the text checks; a first line
            // containing xml that VvsXml rejects stays Undefined.
            if (line.Contains("xml"))
            {
                if (new FileParserVvsXml().CheckFormat(sr))
                    format = Format.VvsXml;
            }
            else
            {
                // Every text check runs even after a match, and later matches overwrite earlier
                // ones, so a file accepted by both Gof and DravazaInvoice would be typed
                // DravazaInvoice. The Gof, GBAO10, DravazaCost and DravazaInvoice checks rewind
                // the stream and drop buffered data before reading.
                if (new FileParserGof().CheckFormat(sr))
                    format = Format.Gof;
            
                if (new FileParserProresultTmc().CheckFormat(sr))
                    format = Format.ProresultTmc;

                if (new FileParserGBAO10().CheckFormat(sr))
                    format = Format.GBAO10;

                if (new FileParserDravazaProject().CheckFormat(sr))
                    format = Format.DravazaProject;

                if (new FileParserDravazaItem().CheckFormat(sr))
                    format = Format.DravazaItem;

                if (new FileParserDravazaWork().CheckFormat(sr))
                    format = Format.DravazaWork;

                if (new FileParserDravazaCost().CheckFormat(sr))
                    format = Format.DravazaCost;

                if (new FileParserDravazaInvoice().CheckFormat(sr))
                    format = Format.DravazaInvoice;
           }
            return format;
        }

        private static FileHandler CreateFileHandler(Format format, string fileName)
        {
            IFileParser parser;
            CordelSaver saver;

            // The saver decides how orders are typed: Gof uses CordelSaverHenteordre, which moves
            // OrdreNr into KundeOrdreRef, and DravazaInvoice uses CordelSaverNotatLinje, which
            // skips the Prepare steps and calls SaveNotatLinjerToDb.
            switch (format)
            {
                case Format.Gof:
                    parser = new FileParserGof();
                    saver = new CordelSaverHenteordre();
                    break;

                case Format.VvsXml:
                    parser = new FileParserVvsXml();
                    saver = new CordelSaverBestilling();
                    break;

                case Format.ProresultTmc:
                    parser = new FileParserProresultTmc();
                    saver = new CordelSaverStandard();
                    break;

                case Format.GBAO10:
                    parser = new FileParserGBAO10();
                    saver = new CordelSaverHHOrdre();
                    break;

                case Format.DravazaProject:
                    parser = new FileParserDravazaProject();
                    saver = new CordelSaverHHOrdre();
                    break;

                case Format.DravazaWork:
                    parser = new FileParserDravazaWork();
                    saver = new CordelSaverHHOrdre();
                    break;

                case Format.DravazaItem:
                    parser = new FileParserDravazaItem();
                    saver = new CordelSaverStandard();
                    break;

                case Format.DravazaCost:
                    parser = new FileParserDravazaCost();
                    saver = new CordelSaverStandard();
                    break;

                case Format.DravazaInvoice:
                    parser = new FileParserDravazaInvoice();
                    saver = new CordelSaverNotatLinje();
                    break;
                default:
                    throw new CreateFileHandlerException();
            }

            return new FileHandler(fileName, parser, saver);
        }
    }

    /// <summary>
    /// Thrown for unreadable or untyped files, and without a message for an Undefined format.
    /// </summary>
    public class CreateFileHandlerException : System.Exception
    {
        public CreateFileHandlerException()
            : base()
        { }
        public CreateFileHandlerException(string message)
            : base(message)
        { }
    }
}
