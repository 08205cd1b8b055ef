/*
 * Main window: Export runs the connector's export with this form, and Import runs ImportData,
 * which Program also calls for a silent run.
 */
using System;
using System.Configuration;
using System.Windows.Forms;

namespace ZenlaNor
{
    public partial class Welcome : Form
    {
        public Welcome()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Posts the SAP order, quote and credit-note files, or inserts the SQL import files for any
        /// other connection type.
        /// </summary>
        public void ImportData()
        {
            TelrenixSqlConnector connector = new TelrenixSqlConnector();
            // A missing ConnectionType makes this throw NullReferenceException, and because the
            // match is ordinal, only the exact text SAP takes the SAP path.
            if (ConfigurationManager.AppSettings.Get("ConnectionType").Equals("SAP"))
            {
                // Orders run first, and only they get RemoveOutOfStockItems; Boolean.Parse accepts
                // true or false in any case and throws on any other text.
                connector.ImportSAPDocuments("order", Boolean.Parse(ConfigurationManager.AppSettings.Get("RemoveOutOfStockItems")));
                connector.ImportSAPDocuments("quote");
                connector.ImportSAPDocuments("credit");
            }
            else
            {
                connector.SQLImports();
            }
        }

        private void buttonExport_Click(object sender, EventArgs e)
        {
            new TelrenixSqlConnector().ExportData(this, true);
        }

        private void buttonImport_Click(object sender, EventArgs e)
        {
            ImportData();
        }
    }
}
