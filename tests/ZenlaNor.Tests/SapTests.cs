/*
 * Posts SAP documents and reads them back from the SQLite file behind the local server process
 * that Support starts.
 */
using System;
using System.Linq;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ZenlaNor.Tests
{
    public class SapTests
    {
        /// <summary>
        /// Puts the SAP connection settings and the query exporting item stock ahead of any caller
        /// pairs. Because Configure applies pairs in order, a caller pair overrides an earlier pair
        /// with the same key.
        /// </summary>
        static string Configure(string database, params string[] settings)
        {
            var sapSettings = new[] { "ConnectionType", "SAP", "AuthenticationType", "MSSQL2019" };
            return Support.Configure("SELECT ItemCode, OnHand FROM OITM;items;", Support.SqlSettings(database, sapSettings.Concat(settings).ToArray()));
        }

        [Fact]
        public void ExportWritesTheRecordsetToCsv()
        {
            var data = Configure(Support.SqlDatabase());

            new TelrenixSqlConnector().ExportData(new Welcome(), false);

            Assert.Equal(new[] { "ItemCode,OnHand", "A100,12", "B200,4", "C300,0" }, File.ReadAllLines(Path.Combine(data, "Imports", "items.csv")));
        }

        [Fact]
        public void OrderShortOfStockIsPostedWithWhatIsInItsWarehouse()
        {
            var database = Support.SqlDatabase();
            var data = Configure(database, "DataFolder", Path.Combine(Support.Root, "order-" + Guid.NewGuid().ToString("N")));
            var exports = Path.Combine(data, "Exports");
            // A100 is asked for 3 from warehouse 02, and B200 for 2 from warehouse 01.
            File.WriteAllText(Path.Combine(exports, "order_1.csv"), "ID,Customer code,Discount,Product code,Quantity,Unit price,List price,Warehouse code\nW1,C001,0,A100,3,10,10,02\nW1,C001,0,B200,2,5,5,01\n");
            File.WriteAllText(Path.Combine(exports, "quote_1.csv"), "ID,Customer code,Discount\n");

            // Only order files are processed, so quote_1.csv is expected to stay where it is.
            new TelrenixSqlConnector().ImportSAPDocuments("order", true);

            // DocEntry 2 is the order added after the one already in the sample database. A100 is
            // posted at 2 of the 3 asked for, and the missing 1 is noted in Comments.
            Assert.Equal("1002|C001|Outstanding items:\nA100: 1\n", Support.Sqlite(Support.SqlFile(database), "SELECT DocNum, CardCode, Comments FROM ORDR WHERE DocEntry = 2;"));
            Assert.Equal("A100|2.0|02\nB200|2.0|01\n", Support.Sqlite(Support.SqlFile(database), "SELECT ItemCode, Quantity, WarehouseCode FROM RDR1 WHERE DocEntry = 2 ORDER BY LineNum;"));
            // The result is written beside the moved file under the input name with Success.txt
            // added, and it carries the document number given out.
            var result = JObject.Parse(File.ReadAllText(Path.Combine(exports, "SuccessfulOrderImports", "order_1.csvSuccess.txt")));
            Assert.Equal("1002", (string)result["allocatedDocumentNumber"]);
            Assert.True(File.Exists(Path.Combine(exports, "SuccessfulOrderImports", "order_1.csv")));
            Assert.True(File.Exists(Path.Combine(exports, "quote_1.csv")));
        }

        [Fact]
        public void QuotePricesIncludingTaxAreStoredWithoutIt()
        {
            var database = Support.SqlDatabase();
            var data = Configure(database);
            // Both lines include 15% tax, so 115 / 1.15 = 100 and 23 / 1.15 = 20 are the prices
            // expected to be stored.
            File.WriteAllText(Path.Combine(data, "Exports", "quote_1.csv"), "ID,Customer code,Discount,Prices include tax,Tax,Product code,Quantity,Unit price,List price,Line currency\nQ1,C001,0,True,15,A100,1,115,115,USD\nQ1,C001,0,True,15,B200,1,23,23,EUR\n");

            new TelrenixSqlConnector().ImportSAPDocuments("quote");

            Assert.Equal("100.0|USD\n20.0|EUR\n", Support.Sqlite(Support.SqlFile(database), "SELECT Price, Currency FROM QUT1 ORDER BY LineNum;"));
            Assert.True(File.Exists(Path.Combine(data, "Exports", "SuccessfulQuoteImports", "quote_1.csv")));
        }

        [Fact]
        public void CreditNoteWithoutDiscountIsNotAddedAndFails()
        {
            var database = Support.SqlDatabase();
            var data = Configure(database);
            // The file has no Discount column.
            File.WriteAllText(Path.Combine(data, "Exports", "credit_1.csv"), "ID,Customer code,Product code,Quantity,Unit price,List price\nC1,C001,A100,1,10,10\n");

            new TelrenixSqlConnector().ImportSAPDocuments("credit");

            Assert.Equal("0\n", Support.Sqlite(Support.SqlFile(database), "SELECT COUNT(*) FROM ORIN;"));
            // A failure moves the input to FailedCreditNoteImports and writes its JSON status
            // beside it as Error.txt.
            var result = JObject.Parse(File.ReadAllText(Path.Combine(data, "Exports", "FailedCreditNoteImports", "credit_1.csvError.txt")));
            Assert.False((bool)result["erpStatusForSubmittedDocument"]);
            Assert.True(File.Exists(Path.Combine(data, "Exports", "FailedCreditNoteImports", "credit_1.csv")));
        }

        [Fact]
        public void NoDocumentIsPostedWhenTheLicenceServerRefuses()
        {
            var database = Support.SqlDatabase();
            // The licence server setting names an address that the test expects to refuse.
            var data = Configure(database, "SAPLicenseServer", "licence-server:30000");
            File.WriteAllText(Path.Combine(data, "Exports", "order_1.csv"), "ID,Customer code,Discount,Product code,Quantity,Unit price,List price\nL1,C001,0,A100,1,10,10\n");

            new TelrenixSqlConnector().ImportSAPDocuments("order");

            // A count of 1 is the sample order alone, so no new order was added and the input
            // stays unmoved.
            Assert.Equal("1\n", Support.Sqlite(Support.SqlFile(database), "SELECT COUNT(*) FROM ORDR;"));
            Assert.True(File.Exists(Path.Combine(data, "Exports", "order_1.csv")));
        }
    }
}
