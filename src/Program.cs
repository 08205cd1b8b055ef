using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ZenlaNor
{
    static class Program
    {
        /// <summary>
        /// Opens the main window. With /silent, a scheduled run, it exports and imports without one.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            CreateDataFolders();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Welcome welcome = new Welcome();
            if (args.Contains("/silent"))
            {
                new TelrenixSqlConnector().ExportData(welcome, false);
                welcome.ImportData();
            }
            else
            {
                Application.Run(welcome);
            }
        }

        /// <summary>
        /// Creates the folders under DataFolder that the jobs write to and move files into.
        /// </summary>
        public static void CreateDataFolders()
        {
            var dataFolder = ConfigurationManager.AppSettings.Get("DataFolder");
            var exports = Path.Combine(dataFolder, "Exports");
            Directory.CreateDirectory(Path.Combine(dataFolder, "Imports", "Images"));
            foreach (var folder in new[] { "SqlImports", "SuccessfulSqlImports", "FailedSqlImports" })
            {
                Directory.CreateDirectory(Path.Combine(exports, folder));
            }
            foreach (var docTypeTitle in new[] { "Order", "Quote", "CreditNote" })
            {
                Directory.CreateDirectory(Path.Combine(exports, "Successful" + docTypeTitle + "Imports"));
                Directory.CreateDirectory(Path.Combine(exports, "Failed" + docTypeTitle + "Imports"));
            }
        }
    }
}
