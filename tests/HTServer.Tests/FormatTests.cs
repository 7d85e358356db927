/*
 * End-to-end tests of file import. Each test writes content to a file in the service's folder,
 * runs it through FileHandlerFactory and ProcessFile, and compares what ServiceFixture.NewRows
 * reports as newly stored Cordel rows. One theory covers each supported format with its expected
 * Ordre, Linje and Notat rows. Another checks that a file with a bad row stores nothing and lands
 * in the Error folder. A fact covers a file that is empty when first found and a file that cannot
 * be saved.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace HTServer.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, so parallel imports do not disturb
    /// NextOrdreNr and NewRows, which rely on the shared fixture's stored rows.
    /// </summary>
    [Collection("Service")]
    public class FormatTests
    {
        /// <summary>
        /// The same leading columns as the service's ProjectColumns; Cost and Invoice build their
        /// headers on it.
        /// </summary>
        private const string Dravaza = "PROJID;DIMENSION;DIMENSION2_;DIMENSION3_;TAXGROUPID;DATAAREAID;RECID;RECVERSION;";
        private const string Cost = Dravaza + "CATEGORYID;LINEPROPERTYID;TRANSDATE;TXT;QTY;COSTPRICE;SALESPRICE;LEDGERSTATUSCOST;LEDGERSALESPOSTED;TRANSID;CURRENCYID;TAXITEMGROUPID;LEDGERSALESAMOUNT;DEL_ADJUSTMENT;WIPPERIOD;COSTPRICECURRENCY;CURRENCYIDCOST;VOUCHERJOURNAL;COSTAMOUNTLEDGER;EMPLID;INVESTMENTTAXAMOUNTMST;NAV_TRANSDATE;NAV_TRANS2HL;DEL_ORIGIN;TRANSSTATUS;ACTIVITYNUMBER;TRANSACTIONORIGIN;TRANSIDREF;ADJREFTRANSID;NAV_REVERSEREFJOURNALID;NAV_REVERSEMARK;NAV_REFRECID;NAV_DIFFLOCK;NAV_CONSIDERPER;NAV_TXT;NAV_HOURCOSTNOTES;NAV_HOURSCERTIFIED;DEL_REFRECID;NAV_JOURNALTRANSDATE;NAV_LEDGERJOURNALTRANSREFRECID;NAV_VENDACCOUNT";
        private const string Invoice = Dravaza + "PROJINVOICEID;TRANSID;AMOUNT;INVOICEDATE;TXT;CURRENCYID;TAXITEMGROUPID;TRANSDATE;TAXWRITECODE;TAXAMOUNT;AMOUNTMST;REFRECID;WIPPERIOD;DEL_CORRECTIVEREASON;EINVOICEACCOUNTCODE;NAV_MARK;NAV_DRAWTRANS";
        /// <summary>
        /// An unset DateTime as a stored Linje row shows it, with the empty point number before it
        /// and the empty line ref after it.
        /// </summary>
        private const string NoDate = ";0001-01-01 00:00:00;";

        private readonly ServiceFixture service;

        public FormatTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// Returns the new rows as text, and asserts that the file has left the watched folder,
        /// whether it was imported or moved to the error folder.
        /// </summary>
        private string Import(string content)
        {
            // A fresh name per call keeps the files of different cases apart.
            string file = Path.Combine(service.Root, Guid.NewGuid().ToString("N") + ".dat");
            File.WriteAllText(file, content);
            string rows = service.NewRows(() => FileHandlerFactory.CreateHandlerFromFile(file).ProcessFile());
            Assert.False(File.Exists(file));
            return rows;
        }

        // Rows: Ordre (number;type;customer;customer's ref;employee;import code;import type;note),
        // then Linje (order;post type;item;text;quantity;price;cost price;store;point;date;line ref), then Notat.
        [Theory]
        [InlineData("0000\n3005\nUke 50\n0001\n1000512\n100142\n10027\n2000ROR15\n20012.5\n0002\n0001\n1000512\n10028\n2000BEND22\n20014\n0002\n0001\n1000513\n10021\n2000KRAN\n20011\n0002\n9999\n",
            "{0};3;0;512;42;346;12;Uke 50\n{1};3;0;513;0;346;12;Uke 50\n"
            + "{0};0;ROR15;;2.5;0;0;0;7" + NoDate + "O512:J7\n{0};0;BEND22;;4;0;0;0;8" + NoDate + "O512:J8\n{1};0;KRAN;;1;0;0;0;1" + NoDate + "O513:J1")]
        [InlineData("<?xml version='1.0' encoding='utf-8'?>\n<VvsOrdrer>\n<Ordre OrdreNr='9001' KundeNr='300' KundeOrdreRef='Bad'>\n"
            + "<Linje VareNr='RR15' Beskrivelse='Rør' Antall='3' Pris='12.5'/>\n<Linje VareNr='BD15' Beskrivelse='Bend' Antall='2' Pris='8'/>\n</Ordre>\n"
            + "<Ordre OrdreNr='9002' KundeNr='301' KundeOrdreRef='Kjøkken'>\n<Linje VareNr='KR1' Beskrivelse='Kran' Antall='1' Pris='900'/>\n</Ordre>\n</VvsOrdrer>\n",
            "{0};2;300;Bad;0;346;12;\n{1};2;301;Kjøkken;0;346;12;\n"
            + "{0};1;RR15;Rør;3;12.5;0;0;" + NoDate + "\n{0};1;BD15;Bend;2;8;0;0;" + NoDate + "\n{1};1;KR1;Kran;1;900;0;0;" + NoDate)]
        [InlineData("ORDRENR;KUNDENR;KUNDEREF;VARENR;TEKST;ANTALL;PRIS\n7001;200;Bygg A;4711;Rør;2.5;100.5\n7002;201;Bygg B;4713;Kran;1;1500\n",
            "7001;1;200;Bygg A;0;346;12;\n7002;1;201;Bygg B;0;346;12;\n"
            + "7001;1;4711;Rør;2.5;100.5;0;0;" + NoDate + "\n7002;1;4713;Kran;1;1500;0;0;" + NoDate)]
        [InlineData("GBAO10;8001;400;;;;;REF1;;;;;;;;;250;Montering;2.5;650\nGBAO10;8001;400;;;;;REF1;;;;;;;;;1500;Rør;3;20\nGBAO10;8002;401;;;;;REF2;;;;;;;;;A12;Kran;1;900\n",
            "8001;2;400;REF1;0;346;12;\n8002;2;401;REF2;0;346;12;\n"
            + "8001;2;250;Montering;2.5;650;0;0;" + NoDate + "\n8001;1;1500;Rør;3;20;0;0;" + NoDate + "\n8002;1;A12;Kran;1;900;0;0;" + NoDate)]
        [InlineData("GBAO10;8101;400;;;;;REF1;;;;;;;;;250;Montering;2.5;650\n", "8101;2;400;REF1;0;346;12;\n8101;2;250;Montering;2.5;650;0;0;" + NoDate)]
        [InlineData(Dravaza + "NAME;CUSTACCOUNT\n1234-AB-1;;;;;;;;Kontorbygg;500\n1235-CD;;;;;;;;Lager;501\n",
            "10001234;2;500;Kontorbygg;0;346;12;\n10001235;2;501;Lager;0;346;12;")]
        [InlineData(Dravaza + "CATEGORYID;TRANSDATE;TXT;QTY;COSTPRICE;SALESPRICE\n1234-AB;;;;;;;;ELEKTRO;05.03.2021;Kabling;7,5;400;650\n1234-AB;;;;;;;;RØR;06.03.2021;Montering;2;380;600\n",
            "10001234;2;0;;0;346;12;\n"
            + "10001234;2;ELEKTRO;Kabling;7.5;650;400;0;;2021-03-05 00:00:00;\n10001234;2;RØR;Montering;2;600;380;0;;2021-03-06 00:00:00;")]
        [InlineData(Dravaza + "ITEMID;TXT;QTY;COSTPRICE;SALESPRICE\n1234-AB;;;;;;;;4711;Rør;10;12,5;20\n1235-CD;;;;;;;;4712;Bend;4;3;5\n",
            "10001234;1;0;;0;346;12;\n10001235;1;0;;0;346;12;\n"
            + "10001234;1;4711;Rør;10;20;12.5;0;" + NoDate + "\n10001235;1;4712;Bend;4;5;3;0;" + NoDate)]
        [InlineData(Cost + "\n1234-AB;;;;;;;;;;;Kabel;10;5,5;8\n1234-AB;;;;;;;;;;;Rør;2;50;70\n",
            "10001234;1;0;;0;346;12;\n"
            + "10001234;1;div;Kabel;10;8;5.5;0;" + NoDate + "\n10001234;1;div;Rør;2;70;50;0;" + NoDate)]
        [InlineData(Invoice + "\n1234-AB;;;;;;;;F100;;1500,5;05.03.2021;Montering\n1235-CD;;;;;;;;F101;;200;06.03.2021;Kran\n",
            "10001234;Fakturanr: F100, Dato: 03/05/2021 00:00:00, Eks/mva: 1500.5, Montering\n"
            + "10001235;Fakturanr: F101, Dato: 03/06/2021 00:00:00, Eks/mva: 200, Kran")]
        public void FileOfEachFormatIsDetectedParsedStoredAndDeleted(string content, string expected)
        {
            // The invoice note is written in the current culture.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            // {0} and {1} stand for the numbers that Cordel gives.
            int next = service.NextOrdreNr();
            // Cases whose orders carry their own numbers, such as 7001, have no placeholder and
            // pass through Format unchanged. In the Dravaza cases "1234-AB" becomes order
            // 10001234. Linje stores price before cost price, so COSTPRICE 12,5 with SALESPRICE 20
            // appears as "20;12.5".
            Assert.Equal(string.Format(expected, next, next + 1), Import(content));
        }

        /// <summary>
        /// Both cases fail while parsing: "to" is no number in the TMC file, and the XML ends
        /// before its closing tags. So nothing is stored, not even the good first TMC row.
        /// </summary>
        [Theory]
        [InlineData("ORDRENR;KUNDENR;KUNDEREF;VARENR;TEKST;ANTALL;PRIS\n7401;200;Ref;4711;Rør;2;10\n7401;200;Ref;4712;Bend;to;10\n")]
        [InlineData("<?xml version='1.0'?>\n<VvsOrdrer>\n<Ordre OrdreNr='9401' KundeNr='300'>\n<Linje VareNr='A' Antall='1' Pris='2'/>\n")]
        public void FileWithBadRowIsMovedToTheErrorFolderAndStoresNothing(string content)
        {
            Assert.Equal("", Import(content));
            // Found by content, since the test does not know the name the file gets in the Error
            // folder.
            Assert.Contains(Directory.GetFiles(service.AppFolder("Error")), f => File.ReadAllText(f) == content);
        }

        [Fact]
        public void FileFoundEmptyIsReadOnceWrittenAndKeptWhileCordelCannotSaveIt()
        {
            string file = Path.Combine(service.Root, "ordre.dat");
            File.WriteAllText(file, "");
            // The real content arrives 1.75 seconds after the empty file. The asserted row can
            // only come from a later read of the file.
            new Thread(() => { Thread.Sleep(1750); File.WriteAllText(file, ServiceTests.Tmc + "7801;200;Ref;4711;Rør;2;10\n"); }).Start();
            Assert.Contains("7801;1;4711;Rør", service.NewRows(() => FileHandlerFactory.CreateHandlerFromFile(file).ProcessFile()));

            // The same path again, with content from the start.
            File.WriteAllText(file, ServiceTests.Tmc + "7802;200;Ref;4711;Rør;2;10\n");
            // The import runs while Cordel cannot save. The file must stay in place, and the
            // failure must show in the service log.
            service.WithoutDb(() => FileHandlerFactory.CreateHandlerFromFile(file).ProcessFile());
            Assert.True(File.Exists(file));
            Assert.Contains("Exception ved behandling av fil: ", service.Log);
        }
    }
}
