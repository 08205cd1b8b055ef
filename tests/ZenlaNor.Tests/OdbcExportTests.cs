/*
 * Checks the ODBC path of the connector against a SQLite file reached through the ZenlaNorTest
 * data source. Each test first rebuilds that database, then writes a queries file and settings
 * with Support.Configure, runs the connector in process or as a separate program, and reads back
 * the files it leaves in the DataFolder. The log test needs no database and only fills log.txt
 * before one call.
 */
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace ZenlaNor.Tests
{
    public class OdbcExportTests
    {
        /// <summary>
        /// Key and value pairs that Support.Configure lays over its defaults, so DatabaseName names
        /// the DSN whose odbc.ini Support.OdbcDatabase writes.
        /// </summary>
        static readonly string[] OdbcSettings = { "ConnectionType", "ODBC", "AuthenticationType", "dsn", "DatabaseName", Support.Dsn };

        [Fact]
        public void ExportWritesEachQueryToItsCsvFile()
        {
            Support.OdbcDatabase("CREATE TABLE items (code TEXT, qty INTEGER); INSERT INTO items VALUES ('A', 1), ('B', 2); CREATE TABLE sales (id INTEGER); INSERT INTO sales VALUES (7);");
            // Each line of the queries file is a query and an output name, each ended by a
            // semicolon, so two queries here mean two CSV files.
            var data = Support.Configure("SELECT code, qty FROM items;items;\nSELECT id FROM sales;sales;\n", OdbcSettings);

            new TelrenixSqlConnector().ExportData(new Welcome(), true);

            Assert.Equal(new[] { "code,qty", "A,1", "B,2" }, File.ReadAllLines(Path.Combine(data, "Imports", "items.csv")));
            // The sales file is expected under a twelve-digit suffix while items.csv keeps its
            // plain name, so it is found by pattern; Single fails on none or several matches.
            var sales = Directory.GetFiles(Path.Combine(data, "Imports"), "sales*.csv").Single();
            Assert.Matches(@"sales_\d{12}\.csv$", sales);
            Assert.Equal(new[] { "id", "7" }, File.ReadAllLines(sales));
        }

        [Fact]
        public void QueriesFileWithoutACompletePairWritesNothing()
        {
            Support.OdbcDatabase("CREATE TABLE items (code TEXT);");
            // No semicolon follows the query, so there is no name to pair with it; Imports still
            // exists because Configure creates the data folders.
            var data = Support.Configure("SELECT code FROM items", OdbcSettings);

            new TelrenixSqlConnector().ExportData(new Welcome(), false);

            Assert.Empty(Directory.GetFiles(Path.Combine(data, "Imports")));
        }

        [Fact]
        public void LogKeepsItsLastLinesOncePastOneHundredThousand()
        {
            var log = Path.Combine(Support.Configure("", OdbcSettings), "log.txt");
            // 100001 lines is one past the limit the test name gives.
            File.WriteAllLines(log, Enumerable.Range(1, 100001).Select(i => "line " + i));

            TelrenixSqlConnector.Log("newest");

            var lines = File.ReadAllLines(log);
            Assert.Equal(50002, lines.Length);
            Assert.Equal("line 50001", lines[0]);
            Assert.EndsWith(": newest", lines.Last());
        }

        [Fact]
        public void SilentRunExportsAndExitsWithoutAWindow()
        {
            Support.OdbcDatabase("CREATE TABLE items (code TEXT); INSERT INTO items VALUES ('A');");
            var data = Support.Configure("SELECT code FROM items;items;", OdbcSettings);
            // The parent of the DataFolder holds queries.txt, and the program is copied beside it.
            var folder = Path.GetDirectoryName(data);
            foreach (var file in Directory.GetFiles(System.AppDomain.CurrentDomain.BaseDirectory).Where(f => f.EndsWith(".dll") || f.EndsWith("ZenlaNor.exe")))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            // The saved test configuration becomes the program's own config file, so the separate
            // process reads the same settings.
            File.Copy(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath, Path.Combine(folder, "ZenlaNor.exe.config"));

            var process = Process.Start(new ProcessStartInfo("mono", "ZenlaNor.exe /silent") { WorkingDirectory = folder, UseShellExecute = false });
            var exited = process.WaitForExit(60000);
            if (!exited)
            {
                // Killing a hung run keeps it from outliving the test, and the assert below then
                // fails before ExitCode is read.
                process.Kill();
            }

            Assert.True(exited, "the silent run kept running");
            Assert.Equal(0, process.ExitCode);
            Assert.Equal(new[] { "code", "A" }, File.ReadAllLines(Path.Combine(data, "Imports", "items.csv")));
        }
    }
}
