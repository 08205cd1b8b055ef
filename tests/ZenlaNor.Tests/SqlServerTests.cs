/*
 * Exercises the SQL connection type through the local server process that Support starts. One test
 * exports a table to CSV and saves images from query rows. The other tests import CSV rows into a
 * table and check how the file is moved and reported on success and failure.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

namespace ZenlaNor.Tests
{
    public class SqlServerTests
    {
        [Fact]
        public void ExportWritesCsvAndSavesImagesUnderOneHundredKilobytes()
        {
            var database = Support.SqlDatabase();
            // With random pixels, PNG compression cannot get the file small, and seed 1 gives the
            // same image on every run.
            var bitmap = new Bitmap(300, 300);
            var random = new Random(1);
            for (var x = 0; x < 300; x++)
            {
                for (var y = 0; y < 300; y++)
                {
                    bitmap.SetPixel(x, y, Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));
                }
            }
            var png = new MemoryStream();
            bitmap.Save(png, ImageFormat.Png);
            // The source must exceed 100 KB, so the export has to shrink it to pass the check
            // below.
            Assert.True(png.Length > 100000);
            // 'bad' holds two bytes that are no image, and 'big' holds the PNG as a hex blob
            // literal.
            Support.Sqlite(Support.SqlFile(database), "INSERT INTO ItemImages VALUES ('bad', X'0102'), ('big', X'" + BitConverter.ToString(png.ToArray()).Replace("-", "") + "');");
            // The test expects the options after images to write no images.csv and to save each
            // row's image as a JPEG named after its first column.
            var queries = "SELECT ItemCode, ItemName FROM OITM;items;\nSELECT Name, Image FROM ItemImages;images:DoNotWriteFile:ProcessImages;\n";
            var data = Support.Configure(queries, Support.SqlSettings(database, "ConnectionType", "SQL", "AuthenticationType", "sql"));

            new TelrenixSqlConnector().ExportData(new Welcome(), false);

            Assert.Equal(new[] { "ItemCode,ItemName", "A100,Widget", "B200,Gadget", "C300,Sprocket" }, File.ReadAllLines(Path.Combine(data, "Imports", "items.csv")));
            Assert.False(File.Exists(Path.Combine(data, "Imports", "images.csv")));
            var image = File.ReadAllBytes(Path.Combine(data, "Imports", "Images", "big.jpg"));
            Assert.InRange(image.Length, 1, 100000);
            // 0xFF 0xD8 is the JPEG start-of-image marker.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, image.Take(2));
            Assert.True(File.Exists(Path.Combine(data, "Imports", "Images", "A100.jpg")));
            Assert.False(File.Exists(Path.Combine(data, "Imports", "Images", "bad.jpg")));
        }

        [Fact]
        public void ImportInsertsEachRowWithEmptyCellsAsNullAndMovesTheFile()
        {
            var database = Support.SqlDatabase();
            var data = Support.Configure("", Support.SqlSettings(database, "ConnectionType", "SQL", "AuthenticationType", "sql"));
            // The table name appears only in the first row, yet both rows are expected in it. Both
            // the NULL text and the empty cell should be stored as null.
            File.WriteAllText(Path.Combine(data, "Exports", "SqlImports", "items.csv"), "DbAndTableToWriteTo,Code,Description,Quantity\ndbo.telrenix_import_test_table,X1,NULL,3\n,X2,,4\n");

            new TelrenixSqlConnector().SQLImports();

            Assert.Equal("X1|1|3\nX2|1|4\n", Support.Sqlite(Support.SqlFile(database), "SELECT Code, Description IS NULL, Quantity FROM telrenix_import_test_table;"));
            Assert.True(File.Exists(Path.Combine(data, "Exports", "SuccessfulSqlImports", "items.csv")));
            Assert.Contains("telrenix_import_test_table", File.ReadAllText(Path.Combine(data, "Exports", "SuccessfulSqlImports", "items.csvSuccess.txt")));
            Assert.Empty(Directory.GetFiles(Path.Combine(data, "Exports", "SqlImports")));
        }

        [Fact]
        public void ImportStopsAtTheFirstFailingRowAndReportsItsError()
        {
            var database = Support.SqlDatabase();
            var data = Support.Configure("", Support.SqlSettings(database, "ConnectionType", "SQL", "AuthenticationType", "sql"));
            // The empty Quantity in the first row is expected to break a NOT NULL constraint.
            File.WriteAllText(Path.Combine(data, "Exports", "SqlImports", "items.csv"), "DbAndTableToWriteTo,Code,Quantity\ndbo.telrenix_import_test_table,X1,\n,X2,4\n");

            new TelrenixSqlConnector().SQLImports();

            // X2 is expected to be missing too, because no row after the failing one is inserted.
            Assert.Equal("", Support.Sqlite(Support.SqlFile(database), "SELECT Code FROM telrenix_import_test_table;"));
            Assert.True(File.Exists(Path.Combine(data, "Exports", "FailedSqlImports", "items.csv")));
            Assert.Contains("NOT NULL constraint failed", File.ReadAllText(Path.Combine(data, "Exports", "FailedSqlImports", "items.csvError.txt")));
        }
    }
}
