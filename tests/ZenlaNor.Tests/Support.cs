using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ZenlaNor.Tests
{
    /// <summary>
    /// Settings, data folders and databases for the tests: SQLite files made with sqlite3, reached
    /// through the ODBC data source ZenlaNorTest or the SQL Server stand-in, which starts once.
    /// </summary>
    static class Support
    {
        public const string Dsn = "ZenlaNorTest";
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "zenlanor-tests-" + Guid.NewGuid().ToString("N"));
        static string sqlServerAddress;
        static Process sqlServer;

        static Support()
        {
            AppDomain.CurrentDomain.DomainUnload += (sender, e) =>
            {
                sqlServer?.Kill();
                Directory.Delete(Root, true);
            };
        }

        /// <summary>
        /// Writes the queries file and the settings, the given ones over the defaults, and creates
        /// the DataFolder as the program does. Returns the DataFolder.
        /// </summary>
        public static string Configure(string queries, params string[] settings)
        {
            var folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "queries.txt"), queries);
            var values = new Dictionary<string, string>
            {
                { "DataFolder", Path.Combine(folder, "data") }, { "SQLQueriesFile", Path.Combine(folder, "queries.txt") },
                { "SQLTimeout", "30" }, { "Server", "" }, { "UserName", "sa" }, { "Password", "" },
                { "SAPSLDServer", "" }, { "SAPUserName", "manager" }, { "SAPPassword", "" }, { "SAPLicenseServer", "" }
            };
            for (var i = 0; i < settings.Length; i += 2)
            {
                values[settings[i]] = settings[i + 1];
            }
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings.Clear();
            foreach (var setting in values)
            {
                config.AppSettings.Settings.Add(setting.Key, setting.Value);
            }
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
            // Mono's RefreshSection keeps the configuration it loaded first: drop it so the file is read again.
            var system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            system.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(system, null);
            Program.CreateDataFolders();
            return values["DataFolder"];
        }

        /// <summary>
        /// Runs SQL on a SQLite file with sqlite3 and returns what it prints.
        /// </summary>
        public static string Sqlite(string file, string sql)
        {
            var info = new ProcessStartInfo("sqlite3", "\"" + file + "\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (var process = Process.Start(info))
            {
                process.StandardInput.Write(sql);
                process.StandardInput.Close();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// Makes the SQLite file behind the ODBC data source ZenlaNorTest anew.
        /// </summary>
        public static void OdbcDatabase(string sql)
        {
            var file = Path.Combine(Root, Dsn + ".db");
            Directory.CreateDirectory(Root);
            File.Delete(file);
            Sqlite(file, sql);
            File.WriteAllText(Path.Combine(Root, "odbc.ini"), "[" + Dsn + "]\nDriver=SQLite3\nDatabase=" + file + "\n");
            Environment.SetEnvironmentVariable("ODBCINI", Path.Combine(Root, "odbc.ini"));
        }

        /// <summary>
        /// Makes a database from the stand-in's sample.sql, served to the login sa with the password
        /// secret. Returns its name.
        /// </summary>
        public static string SqlDatabase()
        {
            if (sqlServerAddress == null)
            {
                StartSqlServer();
            }
            var name = "T" + Guid.NewGuid().ToString("N");
            Sqlite(SqlFile(name), File.ReadAllText(Path.Combine(RepositoryFolder(), "stubs", "SqlServer", "sample.sql")));
            return name;
        }

        public static string SqlFile(string database)
        {
            return Path.Combine(Root, "sql", database + ".db");
        }

        /// <summary>
        /// The settings that reach the database through the stand-in, with the password encrypted
        /// as the program reads it, then the given ones.
        /// </summary>
        public static string[] SqlSettings(string database, params string[] settings)
        {
            var password = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes("secret"), null, DataProtectionScope.LocalMachine));
            return new[] { "Server", sqlServerAddress, "SAPServer", sqlServerAddress, "DatabaseName", database, "Password", password }.Concat(settings).ToArray();
        }

        static void StartSqlServer()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Directory.CreateDirectory(Path.Combine(Root, "sql"));
            var server = Path.Combine(RepositoryFolder(), "stubs", "SqlServer", "bin", "Debug", "net10.0", "SqlServer.dll");
            sqlServer = Process.Start(new ProcessStartInfo("dotnet", $"\"{server}\" {port} \"{Path.Combine(Root, "sql")}\" sa secret") { UseShellExecute = false });
            for (var tries = 0; ; tries++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    break;
                }
                catch (SocketException) when (tries < 100)
                {
                    Thread.Sleep(200);
                }
            }
            sqlServerAddress = "127.0.0.1," + port;
        }

        static string RepositoryFolder()
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs")))
            {
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            }
            return folder;
        }
    }
}
