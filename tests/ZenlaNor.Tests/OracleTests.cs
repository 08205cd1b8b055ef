/*
 * Runs one export with ConnectionType ORACLE, while DatabaseName names the ZenlaNorTest DSN, and
 * expects the same two rows as the ODBC export.
 */
using System.IO;
using Xunit;

namespace ZenlaNor.Tests
{
    public class OracleTests
    {
        [Fact]
        public void ExportWritesTheQueryToCsv()
        {
            Support.OdbcDatabase("CREATE TABLE items (code TEXT, qty INTEGER); INSERT INTO items VALUES ('A', 1), ('B', 2);");
            var data = Support.Configure("SELECT code, qty FROM items;items;", "ConnectionType", "ORACLE", "AuthenticationType", "oracle", "Server", "oracle-host", "DatabaseName", Support.Dsn);

            new TelrenixSqlConnector().ExportData(new Welcome(), false);

            Assert.Equal(new[] { "code,qty", "A,1", "B,2" }, File.ReadAllLines(Path.Combine(data, "Imports", "items.csv")));
        }
    }
}
