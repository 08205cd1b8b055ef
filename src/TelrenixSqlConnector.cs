/*
 * Runs a file of SQL queries against a database chosen from app settings and writes each result
 * set to a CSV under DataFolder\Imports. In the other direction it loads CSV files from
 * DataFolder\Exports, either as parameterised INSERTs into a table or as documents posted through
 * an SAPbobsCOM company. OpenConnection builds every connection from AuthenticationType and
 * returns it as dynamic, so each caller branches on ConnectionType again to know which members it
 * may call. ExportData drives the query loop and a progress form, handing rows to the CSV writers
 * and, for image queries, to the resize and save helpers. SQLImports and ImportSAPDocuments move
 * each processed file into a Successful or Failed folder beside a result file, and both stop at
 * the first failed file. Log is called from every path and appends to DataFolder\log.txt, trimming
 * it when it grows large.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using CsvHelper;
using Newtonsoft.Json;
using System.Drawing;
using System.Threading;
using Microsoft.Win32;
using System.Configuration;
using System.Net;
using System.Data;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SAPbobsCOM;
using Microsoft.VisualBasic.FileIO;
using System.Globalization;
using CsvHelper.Configuration;
using System.Data.OracleClient;
using ZenlaNor.Classes;
using CsvHelper.Configuration.Attributes;

namespace ZenlaNor
{
    /// <summary>
    /// Holds no fields: every method reads its settings from ConfigurationManager.AppSettings when
    /// it runs, so the instance methods can be called on any instance.
    /// </summary>
    class TelrenixSqlConnector
    {
        /// <summary>
        /// Builds the connection in two independent steps: AuthenticationType decides the
        /// connection string, then ConnectionType decides which object is created from it.
        /// SqlConnection, OdbcConnection and OracleConnection are returned unopened, and callers
        /// call Open themselves. An SAP company is connected inside this method. Any other
        /// ConnectionType returns null. The two settings must be chosen to agree, for example an
        /// "oracle" string paired with ConnectionType "ORACLE".
        /// </summary>
        private static dynamic OpenConnection()
        {
            var authenticationType = System.Configuration.ConfigurationManager.AppSettings.Get("AuthenticationType");
            var server = System.Configuration.ConfigurationManager.AppSettings.Get("Server");
            var databaseName = ConfigurationManager.AppSettings.Get("DatabaseName");
            var userName = ConfigurationManager.AppSettings.Get("UserName");
            // The Password setting is HTML-decoded before decryption, so entity-escaped characters
            // in the stored value are turned back first; SAPPassword below is decrypted without
            // that decoding step.
            var password = CryptoHelper.GetDecrypted(WebUtility.HtmlDecode(ConfigurationManager.AppSettings.Get("Password")));
            // The timeout stays a string: it is spliced into the "sql" and "windows" strings and
            // parsed to an int for ODBC below, and ExportData parses the same setting again for
            // command timeouts; a non-numeric value throws FormatException at those parses.
            var sqlTimeout = ConfigurationManager.AppSettings.Get("SQLTimeout");
            //Custom Conection string
            var connection = "";
            var SAPServer = ConfigurationManager.AppSettings.Get("SAPServer");
            var SAPSLDServer = ConfigurationManager.AppSettings.Get("SAPSLDServer");
            var SAPUserName = ConfigurationManager.AppSettings.Get("SAPUserName");
            var SAPPassword = CryptoHelper.GetDecrypted(ConfigurationManager.AppSettings.Get("SAPPassword"));
            var SAPLicenseServer = ConfigurationManager.AppSettings.Get("SAPLicenseServer");
            // The first five types are matched after ToLower, so "SQL" and "sql" are the same; a
            // missing AuthenticationType setting is null and throws NullReferenceException here,
            // before any connection is made.
            if (authenticationType.ToLower() == "custom connection string")
            {
                // The custom string is used verbatim, without trimming and without the Password
                // setting, and it must suit whatever class ConnectionType selects below.
                connection = ConfigurationManager.AppSettings.Get("ConnectionString");
            }
            //SQL Server
            else if (authenticationType.ToLower() == "sql")
            {
                // Each value is trimmed and concatenated; with Server "db1", DatabaseName "Sales"
                // and SQLTimeout "30" the result reads "Server=db1; Database=Sales; User
                // Id=<user>; Password=<password>; Connection Timeout=30;".
                connection = "Server=" + server.Trim() + "; Database=" + databaseName.Trim() + "; User Id=" + userName.Trim() + "; Password=" + password.Trim() + "; Connection Timeout=" + sqlTimeout.Trim() + ";";
            }

            //Oracle Server
            else if (authenticationType.ToLower() == "oracle")
            {
                // The Oracle builder takes the values as properties instead of concatenation, and
                // host and service are joined into DataSource, so Server "db1" with DatabaseName
                // "ORCL" gives a data source of "db1/ORCL".
                var connectionStringBuilder = new OracleConnectionStringBuilder();

                connectionStringBuilder.Password = password.Trim();
                connectionStringBuilder.UserID = userName.Trim();
                connectionStringBuilder.DataSource = server.Trim() + "/" + databaseName.Trim();

                // With IntegratedSecurity false, the builder's string authenticates with the
                // UserID and Password set above.
                connectionStringBuilder.IntegratedSecurity = false;

                connection = connectionStringBuilder.ConnectionString;
            }
            //Windows Authentication
            else if (authenticationType.ToLower() == "windows")
            {
                // Same shape as the "sql" string but with the Data Source and Initial Catalog
                // keywords and Integrated Security=true added; the user name and password are
                // still written into it.
                connection = "Data Source=" + server.Trim() + "; Initial Catalog=" + databaseName.Trim() + "; Integrated Security=true; User Id=" + userName.Trim() + "; Password=" + password.Trim() + "; Connection Timeout=" + sqlTimeout.Trim() + ";";
            }
            //DSN
            else if (authenticationType.ToLower() == "dsn")
            {
                // Here DatabaseName carries the ODBC data source name, untrimmed, and no
                // credentials are added, so the DSN itself must hold whatever login it needs.
                connection = "DSN=" + databaseName;
            }
            //DSN+LOGIN
            else if (authenticationType.ToLower() == "dsn + login")
            {
                // Adds UID and PWD to the DSN form; SQLTimeout is not part of this string and
                // reaches the ODBC connection only through the ConnectionTimeout property below.
                connection = "DSN=" + databaseName.Trim() + "; UID=" + userName.Trim() + "; PWD=" + password.Trim() + "";
            }

            //HANADB
            else if (authenticationType == "HANADB" || authenticationType.Contains("MSSQL"))
            {
                connection = "SAP";
            }
            else
            {
                // An unrecognised type leaves the string empty and only logs. Execution carries on
                // to the ConnectionType choice, which then builds from the empty string or, for
                // SAP, ignores it.
                Log("Authentication type not set in config file.");
            }
            //Connection Code
            if (System.Configuration.ConfigurationManager.AppSettings.Get("ConnectionType").Equals("SQL"))
            {
                // Returned closed; ExportData opens it for each query and SQLImports opens it once
                // per file.
                SqlConnection myConnection = new SqlConnection(connection);
                return myConnection;
            }
            else if (System.Configuration.ConfigurationManager.AppSettings.Get("ConnectionType").Equals("ODBC"))
            {
                OdbcConnection myConnection = new OdbcConnection(connection);
                // ODBC takes its login timeout from this property rather than from the string; a
                // non-numeric SQLTimeout throws FormatException before the object is returned.
                myConnection.ConnectionTimeout = Int32.Parse(sqlTimeout.Trim());
                return myConnection;
            }
            else if (System.Configuration.ConfigurationManager.AppSettings.Get("ConnectionType").Equals("ORACLE"))
            {
                OracleConnection myConnection = new OracleConnection();

                myConnection.ConnectionString = connection;
                return myConnection;
            }
            else if (System.Configuration.ConfigurationManager.AppSettings.Get("ConnectionType").Equals("SAP"))
            {
                // The SAP path does the whole connect here: the settings are copied into a new
                // company object, Connect is called, and the object is returned whether or not the
                // connect succeeded, with only the log recording the outcome.
                try
                {
                    Log("Attempting to connect to the SAP B1 company");
                    SAPbobsCOM.Company oCompany = new SAPbobsCOM.Company();
                    oCompany.CompanyDB = databaseName.Trim();
                    oCompany.Server = SAPServer.Trim();
                    oCompany.SLDServer = SAPSLDServer.Trim();
                    // Optional settings are applied only when they are non-empty after trimming,
                    // so the company keeps its own defaults otherwise. A missing key is null and
                    // its Trim throws; that lands in the general catch below, where it is logged
                    // and rethrown.
                    if (SAPLicenseServer.Trim() != "")
                    {
                        oCompany.LicenseServer = SAPLicenseServer.Trim();
                    }
                    if (userName.Trim() != "")
                    {
                        oCompany.DbUserName = userName.Trim();
                    }
                    if (password.Trim() != "")
                    {
                        oCompany.DbPassword = password.Trim();
                    }
                    if (SAPUserName.Trim() != "")
                    {
                        oCompany.UserName = SAPUserName.Trim();
                    }
                    if (SAPPassword.Trim() != "")
                    {
                        oCompany.Password = SAPPassword.Trim();
                    }
                    // DbServerType follows the exact AuthenticationType string; a value that
                    // reached this branch only by containing "MSSQL", but matches none of these
                    // names, leaves DbServerType unset.
                    if (authenticationType == "HANADB")
                    {
                        oCompany.DbServerType = SAPbobsCOM.BoDataServerTypes.dst_HANADB;
                    }
                    else if (authenticationType == "MSSQL")
                    {
                        oCompany.DbServerType = SAPbobsCOM.BoDataServerTypes.dst_MSSQL;
                    }
                    else if (authenticationType == "MSSQL2005")
                    {
                        oCompany.DbServerType = SAPbobsCOM.BoDataServerTypes.dst_MSSQL2005;
                    }
                    else if (authenticationType == "MSSQL2008")
                    {
                        oCompany.DbServerType = SAPbobsCOM.BoDataServerTypes.dst_MSSQL2008;
                    }
                    else if (authenticationType == "MSSQL2012")
                    {
                        oCompany.DbServerType = SAPbobsCOM.BoDataServerTypes.dst_MSSQL2012;
                    }
                    else if (authenticationType == "MSSQL2014")
                    {
                        oCompany.DbServerType = SAPbobsCOM.BoDataServerTypes.dst_MSSQL2014;
                    }
                    else if (authenticationType == "MSSQL2016")
                    {
                        oCompany.DbServerType = SAPbobsCOM.BoDataServerTypes.dst_MSSQL2016;
                    }
                    else if (authenticationType == "MSSQL2017")
                    {
                        oCompany.DbServerType = SAPbobsCOM.BoDataServerTypes.dst_MSSQL2017;
                    }
                    else if (authenticationType == "MSSQL2019")
                    {
                        oCompany.DbServerType = SAPbobsCOM.BoDataServerTypes.dst_MSSQL2019;
                    }

                    oCompany.UseTrusted = false;
                    // The outcome of Connect is read through the last error code checked next, and
                    // the company is returned even when that code is non-zero.
                    oCompany.Connect();

                    String msg = oCompany.GetLastErrorDescription();
                    if (oCompany.GetLastErrorCode() != 0)
                    {
                        Log("SAP connection error: " + msg);
                    }
                    else
                    {
                        Log("Connection successful!");
                    }

                    return oCompany;
                }
                catch (COMException ce)
                {
                    // Both catch blocks log and then rethrow, so the caller still sees the
                    // exception; the COM case adds a second log line about running the build with
                    // the matching bit width.
                    Log("COM Exception thrown: Error code: " + ce.ErrorCode + ". Message: " + ce.Message);
                    Log("Make sure you are running the correct bit version of this app - you may need to use the 64bit version");
                    throw ce;
                }
                catch (Exception e)
                {
                    Log("Exception thrown: Error message: " + e.Message);
                    throw e;
                }

            }
            // Reached only when ConnectionType matches none of the four values; the caller then
            // holds a null dynamic, and the first member it calls on it throws a
            // RuntimeBinderException.
            return null;
        }

        /// <summary>
        /// Closes only an open connection, so it can be called unconditionally: before Open, to
        /// reset a connection left open by an earlier query or by a failure, and at the end of a
        /// run. It relies on dynamic binding, so the same code serves the SqlClient, ODBC and
        /// Oracle connections.
        /// </summary>
        private static void CloseSQLConnection(dynamic myConnection)
        {
            if (myConnection.State == ConnectionState.Open)
            {
                myConnection.Close();
            }
        }

        /// <summary>
        /// This resizes images to a max of 100kb. This is required for moving images between the app and the dashboard
        /// </summary>
        public static byte[] ResizeToMax100Kbytes(byte[] byteImageIn)
        {
            // Each pass re-encodes the original decoded image at a smaller scale, so every attempt
            // is a single resample of the source, not of the previous result. The scale starts at
            // 0.95 and drops by 0.05 per pass. An input of 100000 bytes or less skips the loop and
            // comes back as the same array. Any failure, such as bytes that are not an image, is
            // caught and null is returned.
            try
            {
                var newImage = byteImageIn;

                //Start slightly under by 5%
                Double scale = 0.95f;

                //Convert byte[] to Image
                System.Drawing.Image image;

                // Decoding happens once, and every pass below scales this same image.
                image = System.Drawing.Image.FromStream(new MemoryStream(byteImageIn));

                MemoryStream scaleMemoryStream = new MemoryStream();

                //Resize while image is greater than 100kb
                var newImageLength = (long)newImage.Length;
                // The limit counts bytes of encoded output, not pixels. A 300000-byte input that
                // encodes to 130000 bytes at 0.95 and to 95000 at 0.90 leaves the loop after two
                // passes with the 0.90 encoding. If the scale runs down to zero before the size
                // fits, the bitmap constructor throws for a zero size and the catch returns null.
                while (newImageLength > 100000)
                {
                    //Give us a new image size
                    Bitmap scaledBitmap = new Bitmap(image, new Size((int)(image.Width * scale), (int)(image.Height * scale)));

                    // Truncating the stream each pass keeps only the latest encoding, so its
                    // Length measures that attempt alone.
                    scaleMemoryStream.SetLength(0);
                    // Saving in image.RawFormat keeps the source format, so a JPEG is measured as
                    // a JPEG; each bitmap is disposed straight away because a new one is made on
                    // every pass.
                    scaledBitmap.Save(scaleMemoryStream, image.RawFormat);
                    scaledBitmap.Dispose();

                    //Update our new length for our while control
                    newImageLength = scaleMemoryStream.Length;

                    // Progress goes to the console only, as the encoded length followed by the
                    // scale used.
                    Console.WriteLine(newImageLength.ToString() + " " + scale.ToString());

                    //We've reached below 100k
                    if (newImageLength < 100000)
                    {
                        // ToArray copies the stream's bytes, so the result stays valid after the
                        // stream is disposed below.
                        newImage = scaleMemoryStream.ToArray();
                    }

                    //Lets decrease the scale incrementally by 5%
                    scale -= 0.05f;
                }

                //Free up resources
                image.Dispose();
                scaleMemoryStream.Dispose();

                return newImage;

            }
            catch (Exception e)
            {

                // The error goes to the console, not to Log, and the null return tells
                // ReadImageAndSaveImage to skip the row.
                Console.WriteLine(e.ToString());
                Console.WriteLine("Something went wrong while processing the images!");
                return null;
            }

        }

        /// <summary>
        /// The stream is left open because an Image read from a stream needs that stream for as
        /// long as the image is used; the caller disposes the image. The true argument applies
        /// colour management data embedded in the file.
        /// </summary>
        private static System.Drawing.Image BytesToImage(byte[] imageBytes)
        {
            MemoryStream ms = new MemoryStream(imageBytes, 0, imageBytes.Length);

            // Convert byte[] to Image
            System.Drawing.Image image = System.Drawing.Image.FromStream(ms, true);
            return image;

        }

        /// <summary>
        /// The queries file is split on every ';' into alternating parts: a query, then its output
        /// spec "name[:flag...]". For "SELECT * FROM Items;Items.csv:ProcessImages;SELECT * FROM
        /// Sales;Sales;" the parts are two queries, their two specs and a blank tail, so Length is
        /// 5 and 5 / 2 gives 2 pairs. A ';' inside a query therefore shifts the pairing. The run
        /// makes two passes: first a row for each pair is laid out on the progress form, then each
        /// pair is executed and its row marked.
        /// </summary>
        public void ExportData(Welcome welcome, Boolean ShowProgressBar)
        {
            var sqlCommandsFile = System.IO.File.ReadAllText(ConfigurationManager.AppSettings.Get("SQLQueriesFile"));
            //Check the file has content, if not exit:
            var sqlCommands = sqlCommandsFile.Split(';');

            // With fewer than two parts there is no complete pair; the message box appears only
            // when ShowProgressBar is set, otherwise the method returns without any message.
            if (sqlCommands.Length / 2 < 1)
            {
                if (ShowProgressBar)
                {
                    MessageBox.Show("No SQL commands in file");
                }
                return;
            }

            // The form is created even when it is not shown, because its progress bar value serves
            // below as the index of the current pair's row in labelPanelList in both modes.
            FormProgress frm = new FormProgress();
            
            if (ShowProgressBar)
            {
                frm.Show(welcome);
                // One progress step for each query and spec pair.
                frm.progressBar1.Maximum = sqlCommands.Length / 2;
                frm.progressBar1.Value = 0;

                //Decrease window size if there are only a few results to display
                Label tLabel = new Label();
                // Below 14 pairs the form is shortened, and the main panel, progress bar and
                // button move up by the height of the unused rows.
                if (sqlCommands.Length / 2 < 14)
                {
                    // Each missing row counts as a new Label's height minus 6, which is 17 with
                    // the default 23-pixel label, so 4 pairs remove (14 - 4) * 17 = 170 pixels.
                    int heightToSubtract = (14 - Math.Max(0, (sqlCommands.Length / 2))) * (tLabel.Size.Height - 6);

                    frm.Size = new Size(frm.Size.Width, frm.Size.Height - heightToSubtract);
                    frm.mainPanel.Size = new Size(frm.mainPanel.Size.Width, frm.mainPanel.Size.Height - heightToSubtract);
                    frm.progressBar1.SetBounds(frm.progressBar1.Bounds.X, frm.progressBar1.Bounds.Y - heightToSubtract, frm.progressBar1.Bounds.Width, frm.progressBar1.Bounds.Height);
                    frm.button1.SetBounds(frm.button1.Bounds.X, frm.button1.Bounds.Y - heightToSubtract, frm.button1.Bounds.Width, frm.button1.Bounds.Height);
                }
            }

            //Add all the item commands to the progressMessage lists
            //Check scroll
            int scrollWidth = 0;
            // label1 only measures and is never added to the form; after the two size calls its
            // height is 17, the same as each row's, and that height decides whether the rows will
            // overflow the main panel.
            Label label1 = new Label();

            label1.Size = new Size(frm.mainPanel.Size.Width - label1.Size.Height, label1.Size.Height - 6);
            label1.BorderStyle = BorderStyle.FixedSingle;
            label1.SetBounds(0, 0, frm.mainPanel.Size.Width - label1.Size.Height, label1.Size.Height);

            // When the rows' total height less 10 exceeds the panel height, every row is narrowed
            // by the scrollbar width so the tick and cross marks stay inside the visible area; for
            // example, 30 pairs give 30 * 17 - 10 = 500 pixels.
            if (((sqlCommands.Length / 2) * label1.Size.Height) - 10 > frm.mainPanel.Size.Height)
            {
                scrollWidth = SystemInformation.VerticalScrollBarWidth;
            }

            List<Panel> labelPanelList = new List<Panel>();
            // The layout pass mirrors the execution pass below, stepping two parts at a time and
            // stopping at the first blank query, so the n-th panel added belongs to the n-th
            // executed pair.
            for (var i = 0; i < sqlCommands.Length; i = i + 2)
            {
                if (sqlCommands[i].Trim() == "")
                {
                    Log("No more SQL commands found to execute.");
                    break;
                }
                if (i % 2 == 0)
                {
                    //Remove anything after a : - ProcessImages - DoNotWriteFile
                    var outputSpec = sqlCommands[i + 1].Split(':');

                    Label label = new Label();
                    // The row shows the output name with ".csv" removed, so "Items.csv" and
                    // "Items" display the same.
                    label.Text = outputSpec[0].Trim().Replace(".csv","");
                    label.Size = new Size(frm.mainPanel.Size.Width - label.Size.Height - scrollWidth, label.Size.Height - 6);
                    label.BorderStyle = BorderStyle.FixedSingle;
                    label.SetBounds(0, 0, frm.mainPanel.Size.Width - label.Size.Height - scrollWidth, label.Size.Height);

                    Panel panel = new Panel();
                    panel.Size = new Size(frm.mainPanel.Size.Width - scrollWidth, label.Size.Height);
                    panel.BorderStyle = BorderStyle.FixedSingle;
                    // Rows stack from the top at 17 pixels each, so the pair at part index 4, the
                    // third, sits at y = 2 * 17 = 34.
                    panel.SetBounds(0, (i / 2) * label.Size.Height, frm.mainPanel.Size.Width, panel.Size.Height);

                    panel.Controls.Add(label);
                    frm.mainPanel.Controls.Add(panel);
                    frm.Refresh();
                    labelPanelList.Add(panel);
                }
            }

            // One connection object serves the whole run for SQL, ODBC and Oracle and is closed
            // and reopened for each query; an SAP company is replaced for every query below.
            var myConnection = OpenConnection();

            for (var i = 0; i < sqlCommands.Length; i = i + 2)
            {
                //If there is a flood of spaces - exit - or throws a weird error
                if (sqlCommands[i].Trim() == "")
                {
                    Log("No more SQL commands found to execute.");
                    break;
                }
                if (i % 2 == 0)
                {
                    //Extract the name of the file we're creating
                    string outputFilePath = "";
                    string[] outputSpec = sqlCommands[i + 1].Split(':');
                    // Names containing "sale", "invoice", "quote" or "credit" in any case get a
                    // yyyyMMddHHmm suffix, so each run writes a new file such as
                    // "Sales_yyyyMMddHHmm.csv", while every other name is overwritten on each run.
                    // Two runs in the same minute produce the same timestamped name, and the
                    // second overwrites the first.
                    if (outputSpec[0].Trim().ToLower().Contains("sale") || outputSpec[0].Trim().ToLower().Contains("invoice") || outputSpec[0].Trim().ToLower().Contains("quote") || outputSpec[0].Trim().ToLower().Contains("credit"))
                    {
                        outputFilePath = ConfigurationManager.AppSettings.Get("DataFolder") + "\\Imports\\" + outputSpec[0].Trim().Replace(".csv","") + "_" + DateTime.Now.ToString("yyyyMMddHHmm") + ".csv";
                    }
                    else
                    {
                        outputFilePath = ConfigurationManager.AppSettings.Get("DataFolder") + "\\Imports\\" + outputSpec[0].Trim().Replace(".csv", "") + ".csv";
                    }
                    try
                    {

                        //Special commands like DoNotWrite
                        var doNotWriteFileInt = Array.IndexOf(outputSpec, "DoNotWriteFile");
                        var processImages = Array.IndexOf(outputSpec, "ProcessImages");

                        //SQL and ODBC
                        if (System.Configuration.ConfigurationManager.AppSettings.Get("ConnectionType").Equals("SQL") || System.Configuration.ConfigurationManager.AppSettings.Get("ConnectionType").Equals("ODBC") || System.Configuration.ConfigurationManager.AppSettings.Get("ConnectionType").Equals("ORACLE"))
                        {
                            // Closing and then opening gives an open connection at the start of
                            // each pair, whatever state an earlier pair or its failure left
                            // behind.
                            CloseSQLConnection(myConnection);
                            myConnection.Open();

                            // The image pass builds SqlCommand and SqlDataReader, so ProcessImages
                            // needs ConnectionType SQL. Each row must return the image name in
                            // column 0 and the image bytes in column 1; a row that cannot be read
                            // that way throws, and the whole pair is marked failed.
                            if (processImages > -1)
                            {
                                Log("Processing images");
                                SqlCommand images_comm = new SqlCommand(sqlCommands[i], myConnection);
                                images_comm.CommandTimeout = Int32.Parse(System.Configuration.ConfigurationManager.AppSettings.Get("SQLTimeout"));
                                SqlDataReader images_reader = images_comm.ExecuteReader();

                                while (images_reader.Read())
                                {
                                    ReadImageAndSaveImage(images_reader);
                                }
                            }

                            // Closing the connection also releases the image reader, and the same
                            // query then runs a second time below to write the CSV unless
                            // DoNotWriteFile is also set.
                            CloseSQLConnection(myConnection);
                            myConnection.Open();
                        }
                        else
                        {
                            // The previous SAP company is disconnected, and a new one is opened
                            // for every query.
                            myConnection.Disconnect();
                            // OpenConnection connects the new company before returning it, so the
                            // query below runs on a fresh session.
                            myConnection = OpenConnection();
                        }

                        if (doNotWriteFileInt > -1)
                        {
                            // DoNotWriteFile skips both the CSV and the tick mark; together with
                            // ProcessImages it makes the pair an image-only export.
                            Log("DoNotWriteFileSetting enabled for file: " + outputFilePath);
                        }
                        else
                        {
                            if (System.Configuration.ConfigurationManager.AppSettings.Get("ConnectionType").Equals("SQL"))
                            {
                                SqlCommand comm = new SqlCommand(sqlCommands[i], myConnection);
                                // Each command gets its own timeout in seconds, parsed from
                                // SQLTimeout, separate from the connection timeout set in
                                // OpenConnection.
                                comm.CommandTimeout = Int32.Parse(System.Configuration.ConfigurationManager.AppSettings.Get("SQLTimeout"));
                                SqlDataReader myReader = comm.ExecuteReader();

                                // The writer takes the header from the reader's column names and
                                // streams every row into outputFilePath, creating or overwriting
                                // it; the Imports folder must already exist.
                                WriteResultsToCSV(comm, myReader, outputFilePath);

                                myReader.Close();
                            }
                            else if (System.Configuration.ConfigurationManager.AppSettings.Get("ConnectionType").Equals("ODBC"))
                            {
                                OdbcCommand comm = new OdbcCommand(sqlCommands[i], myConnection);
                                comm.CommandTimeout = Int32.Parse(System.Configuration.ConfigurationManager.AppSettings.Get("SQLTimeout"));
                                OdbcDataReader myReader = comm.ExecuteReader();
                                WriteResultsToCSV(comm, myReader, outputFilePath);
                                myReader.Close();
                            }
                            else if (System.Configuration.ConfigurationManager.AppSettings.Get("ConnectionType").Equals("ORACLE"))
                            {
                                // The Oracle branch logs the full query text before running it.
                                Log(sqlCommands[i]);
                                OracleCommand comm = new OracleCommand(sqlCommands[i], myConnection);
                                comm.CommandType = System.Data.CommandType.Text;
                                comm.CommandTimeout = Int32.Parse(System.Configuration.ConfigurationManager.AppSettings.Get("SQLTimeout"));
                                OracleDataReader myReader = comm.ExecuteReader();

                                WriteResultsToCSV(comm, myReader, outputFilePath);
                                myReader.Close();
                            }
                            else if (System.Configuration.ConfigurationManager.AppSettings.Get("ConnectionType").Equals("SAP"))
                            {
                                // The SAP query runs through a Recordset on the company's
                                // database, and its rows go to the Recordset writer, which reads
                                // field values instead of an IDataRecord.
                                Recordset rs = myConnection.GetBusinessObject(BoObjectTypes.BoRecordset);
                                rs.DoQuery(sqlCommands[i].Trim());

                                WriteSAPResultsToCSV(rs, outputFilePath);
                            }
                            else
                            {
                                MessageBox.Show("Connection type not specified when executing command");
                            }
                            Log("File written to: " + outputFilePath);

                            // The tick goes into the panel of the current pair, found through the
                            // progress bar value, which equals the count of pairs finished so far
                            // and so the pair's position in labelPanelList.
                            Label label = new Label();
                            label.Text = "✔";
                            label.Size = new Size(label.Size.Height - 6, label.Size.Height - 6);
                            label.BorderStyle = BorderStyle.FixedSingle;
                            label.SetBounds(frm.mainPanel.Size.Width - label.Size.Height - 2 - scrollWidth, 0, label.Size.Width, label.Size.Height);
                            labelPanelList.ToArray()[frm.progressBar1.Value].Controls.Add(label);
                            frm.Refresh();
                        }

                        // Each pair closes or disconnects its connection, and the next pair
                        // reopens it.
                        if (System.Configuration.ConfigurationManager.AppSettings.Get("ConnectionType").Equals("SQL") || System.Configuration.ConfigurationManager.AppSettings.Get("ConnectionType").Equals("ODBC") || System.Configuration.ConfigurationManager.AppSettings.Get("ConnectionType").Equals("ORACLE"))
                            myConnection.Close();
                        else
                            myConnection.Disconnect();

                    }
                    catch (Exception ex)
                    {
                        // Any exception from this pair is logged in full and shown as a cross
                        // whose tooltip holds the same text for 30 seconds, and the loop carries
                        // on with the next pair. The connection is left as the failure found it
                        // and is reset at the start of the next pair.
                        Log(ex.ToString());
                        Label label = new Label();
                        label.Text = "✖";
                        label.Size = new Size(label.Size.Height - 6, label.Size.Height - 6);
                        label.BorderStyle = BorderStyle.FixedSingle;
                        label.SetBounds(frm.mainPanel.Size.Width - label.Size.Height - 2 - scrollWidth, 0, label.Size.Width, label.Size.Height);

                        ToolTip tp = new ToolTip();

                        // Setup ToolTip
                        tp.AutoPopDelay = 30000;
                        tp.InitialDelay = 100;
                        tp.ReshowDelay = 10;
                        tp.ShowAlways = true;

                        tp.SetToolTip(label, ex.ToString());
                        labelPanelList.ToArray()[frm.progressBar1.Value].Controls.Add(label);
                        frm.Refresh();
                    }
                    // The step is taken outside the try, so failed pairs advance the bar too and
                    // the next pair's mark still lands in its own row.
                    frm.progressBar1.Value = frm.progressBar1.Value + 1;
                    frm.mainPanel.Refresh();
                }
            }

            //Close the connection
            if (System.Configuration.ConfigurationManager.AppSettings.Get("ConnectionType").Equals("SQL") || System.Configuration.ConfigurationManager.AppSettings.Get("ConnectionType").Equals("ODBC") || System.Configuration.ConfigurationManager.AppSettings.Get("ConnectionType").Equals("ORACLE"))
                CloseSQLConnection(myConnection);
            else
                myConnection.Disconnect();
        }

        /// <summary>
        /// The reader is dynamic, so the same code serves SqlDataReader, OdbcDataReader and
        /// OracleDataReader, each cast to IDataRecord for its values. It writes a header record
        /// from GetName, then one CSV record per row. The CsvWriter uses invariant culture, but
        /// most values are already turned into strings by ToString in the thread's current culture.
        /// </summary>
        private void WriteResultsToCSV(dynamic comm, dynamic myReader, string outputFile)
        {
            // Create the output file.
            using (StreamWriter outputWriter = File.CreateText(outputFile))
            // setup CSV Writer.
            using (CsvWriter csvWriter = new CsvWriter(outputWriter, CultureInfo.InvariantCulture, false))
            {
                // write header records.
                for (int i = 0; i < myReader.FieldCount; i++)
                {
                    csvWriter.WriteField(myReader.GetName(i).ToString());
                }

                // write end of record. and start a new one.
                csvWriter.NextRecord();

                // fetch data and write it to file.
                var fetch = myReader.Read();
                while (fetch)
                {
                    IDataRecord record = (IDataRecord)myReader;
                    for (int i = 0; i < record.FieldCount; i++)
                    {
                        try
                        {
                            // Byte arrays are passed as objects so CsvHelper's own converter
                            // formats them; ToString on a byte[] would give only its type name.
                            if (record.GetValue(i).GetType().Name == "Byte[]")
                            {
                                csvWriter.WriteField(record.GetValue(i));
                            }
                            else
                            {
                                // A DBNull value becomes an empty field because its ToString
                                // returns an empty string; dates and numbers take the thread's
                                // current culture formatting.
                                csvWriter.WriteField(record.GetValue(i).ToString());
                            }
                        }
                        catch (Exception e)
                        {
                            // A field that cannot be read is written as empty, so the row keeps
                            // its column count.
                            csvWriter.WriteField("");
                        }
                    }
                    csvWriter.NextRecord();
                    // A failing Read is retried once. A second failure is thrown, so the file is
                    // reported as failed.
                    try
                    {
                        fetch = myReader.Read();
                    }
                    catch (Exception e)
                    {
                        fetch = myReader.Read();
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors WriteResultsToCSV for a SAP Recordset: the header comes from the names in its
        /// Fields collection, and rows are walked with MoveNext until EoF. Every value is written
        /// through ToString, and the field count is read once up front because it is the same for
        /// every row.
        /// </summary>
        private static void WriteSAPResultsToCSV(dynamic rs, string outputFile)
        {
            int fieldCount = rs.Fields.Count;

            // Create the output file.
            using (StreamWriter outputWriter = File.CreateText(outputFile))
            // setup CSV Writer.
            using (CsvWriter csvWriter = new CsvWriter(outputWriter, CultureInfo.InvariantCulture, false))
            {
                // Write Header
                for (int i = 0; i < fieldCount; i++)
                {
                    csvWriter.WriteField(rs.Fields.Item(i).Name.ToString());
                }
                // End writing the headings
                csvWriter.NextRecord();

                while (!rs.EoF)
                {
                    for (int i = 0; i < fieldCount; i++)
                    {
                        // Values go through ToString in the thread's culture, so after
                        // ImportSAPDocuments has changed this thread's culture, numbers use a dot
                        // and no group separator.
                        csvWriter.WriteField(rs.Fields.Item(i).Value.ToString());
                    }
                    csvWriter.NextRecord();

                    rs.MoveNext();
                }
            }
        }

        /// <summary>
        /// Called once per row of an image query. Column 0 becomes the file name, and the bytes in
        /// column 1 are resized toward the 100000-byte limit, then re-encoded as JPEG under
        /// DataFolder\Imports\Images\&lt;name&gt;.jpg whatever their source format. A non-binary or
        /// null column 1 throws InvalidCastException, which ends the image loop and fails the pair
        /// in ExportData.
        /// </summary>
        private static void ReadImageAndSaveImage(IDataRecord record)
        {
            // Logging column 1 prints the value's ToString, which for a byte array is its type
            // name, not its contents.
            Log(string.Format("{0}, {1}", record[0], record[1]));

            //Convert back to image
            byte[] resizedImage = ResizeToMax100Kbytes((byte[])record[1]);

            // An image that fails to resize is not saved, and the next row goes on.
            if (resizedImage == null)
            {
                return;
            }

            // File.Create overwrites any image of the same name, and the using blocks dispose the
            // image and the file even when Save throws.
            using (System.Drawing.Image convertToImg = BytesToImage(resizedImage))
            using (FileStream imageFile = File.Create(ConfigurationManager.AppSettings.Get("DataFolder") + "\\Imports\\Images\\" + record[0] + ".jpg"))
            {
                convertToImg.Save(imageFile, System.Drawing.Imaging.ImageFormat.Jpeg);
            }
        }

        /// <summary>
        /// Handles the files in DataFolder\Exports\SqlImports in the order GetFiles returns them.
        /// Each file's header row names the columns. The DbAndTableToWriteTo column supplies the
        /// target table from its first data row and is then dropped, and every data row becomes one
        /// parameterised INSERT of the remaining columns. A file whose rows all succeed moves to
        /// Exports\SuccessfulSqlImports; the first failing row moves its file to FailedSqlImports
        /// and ends the method. OpenConnection must yield a SqlConnection, since the result is cast
        /// to one.
        /// </summary>
        public void SQLImports()
        {
            // Process the list of files found in the directory.
            string[] fileEntries = Directory.GetFiles(ConfigurationManager.AppSettings.Get("DataFolder") + "\\Exports\\SqlImports\\");

            foreach (string fileName in fileEntries)
            {
                Log("Processing: " + fileName);

                string[] csvheader = new string[0];
                Dictionary<string, List<string>> csvList = new Dictionary<string, List<string>>();

                using (TextFieldParser csvReader = new TextFieldParser(fileName))
                {
                    //Set the delimeters
                    csvReader.TextFieldType = FieldType.Delimited;
                    // The header is split on raw commas, not parsed, so header names must be plain
                    // text without quotes or commas. A repeated header name makes Add throw, and
                    // an empty file makes ReadLine return null, which throws on Split; both escape
                    // the method.
                    csvReader.SetDelimiters(new string[] { "," });

                    //Get the headers here, so we can add them into a dictionary format
                    csvheader = csvReader.ReadLine().Split(',');
                    foreach (var headerItem in csvheader)
                    {
                        csvList.Add(headerItem, new List<string>());
                    }
                }

                Log("Headers loaded");

                // The file is read a second time with CsvHelper, which parses quoted fields;
                // values are fetched by header name, so each name from the raw split must match
                // the header CsvHelper parses.
                using (var reader = new StreamReader(fileName))
                using (var csv = new CsvReader(reader, CultureInfo.InvariantCulture))
                {
                    csv.Read();
                    csv.ReadHeader();

                    //Read each file record into dictionary
                    while (csv.Read())
                    {
                        foreach (var headerItem in csvheader)
                        {
                            // Values are collected column-wise: csvList maps each header to its
                            // values in row order, so data row i of the file is index i in every
                            // list.
                            csvList[headerItem].Add(csv.GetField(headerItem));
                        }
                    }
                }

                Log("Data loaded");

                //First is the table we're trying to insert into which is the first row under the "DbAndTableToWriteTo" header: SELECT 'dbo.telrenix_import_test_table'
                var tableToInsertInto = csvList["DbAndTableToWriteTo"][0];
                csvList.Remove("DbAndTableToWriteTo");
                csvheader = csvheader.Where(o => o != "DbAndTableToWriteTo").ToArray();

                var headerString = "";
                var SQLValuesString = "";
                var count = 0;
                // For headers "Code" and "Name" this builds "[Code], [Name]" and "@p0, @p1"; the
                // parameter numbers follow header order, which the row loop below repeats when it
                // adds values.
                foreach (var csvheaderItem in csvheader)
                {
                    if (count == 0)
                    {
                        headerString = QuoteSqlName(csvheaderItem);
                        SQLValuesString = "@p" + count;
                    }
                    else
                    {
                        headerString = headerString + ", " + QuoteSqlName(csvheaderItem);
                        SQLValuesString = SQLValuesString + ", @p" + count;
                    }

                    count++;
                }

                // Continuing that example, a table value of "dbo.items" gives "INSERT INTO
                // [dbo].[items] ([Code], [Name]) VALUES (@p0, @p1)".
                string strQuery = $"INSERT INTO {QuoteSqlName(tableToInsertInto)} ({headerString}) VALUES ({SQLValuesString})";

                Log("SQL query: " + strQuery);
                Log("Headers: " + headerString);
                // importInformationString gathers the headers and each row's values for the result
                // text file written after the inserts.
                string importInformationString = "Headers: " + headerString + "\n";

                //Log which values were found on each line
                for (var i = 0; i < csvList[csvheader[0]].Count(); i++)
                {
                    //Log which values were found on which line
                    var lineValues = "";
                    var linecount = 0;
                    foreach (var csvheaderItem in csvheader)
                    {
                        if (linecount == 0)
                        {
                            lineValues = csvList[csvheaderItem][i];
                        }
                        else
                        {
                            lineValues = lineValues + ", " + csvList[csvheaderItem][i];
                        }


                        linecount++;
                    }

                    Log("Values [line:" + (i + 1) + "]: " + lineValues);
                    importInformationString = importInformationString + "Values [line:" + (i + 1) + "]: " + lineValues + "\n";
                }

                bool hasError = false;

                var errorMessage = "";
                // One connection and one command serve every row of the file, and only the
                // parameters change between rows; the using block disposes the connection when the
                // file is done.
                using (var connection = (SqlConnection)OpenConnection())
                {
                    connection.Open();

                    using (SqlCommand cmd = new SqlCommand(strQuery, connection))
                    {
                        for (var i = 0; i < csvList[csvheader[0]].Count() && !hasError; i++)
                        {
                            if (!hasError)
                            {
                                // Set up the SQL command
                                cmd.Parameters.Clear();
                                var paramIndex = 0;
                                foreach (var csvheaderItem in csvheader)
                                {
                                    /*
                                     * Parameters are completely safe against sql injection. Some people handle empty 
                                     * strings incorrectly when using parameters though - it is not the query that will fail to
                                     * catch the empty string, but ADO.Net itself. You have to explicitly convert empty strings 
                                     * to DbNull.
                                     * 
                                     * See note below for additional checks required: http://msdn.microsoft.com/en-us/library/system.data.sqlclient.sqlparametercollection.addwithvalue.aspx
                                     */
                                    string lineValue = csvList[csvheaderItem][i];
                                    // "NULL" in any letter case and the empty string both become
                                    // DBNull, so the literal text "null" cannot be inserted; every
                                    // other value is sent as a string and left to SQL Server to
                                    // convert to the column's type.
                                    if (String.Equals(lineValue, "NULL", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(lineValue))
                                    {
                                        cmd.Parameters.AddWithValue("@p" + paramIndex, DBNull.Value);
                                    }
                                    else
                                    {
                                        cmd.Parameters.AddWithValue("@p" + paramIndex, lineValue);
                                    }
                                    paramIndex++;
                                }
                            }

                            try
                            {
                                // ExecuteNonQuery returns the number of rows affected; a negative
                                // count marks the file failed without an error message, while an
                                // exception records its text for the error file.
                                if (cmd.ExecuteNonQuery() < 0)
                                {
                                    hasError = true;
                                }
                            }
                            catch (Exception e)
                            {
                                hasError = true;
                                Log(e.ToString());
                                errorMessage = e.ToString();
                                // The first failure ends the file, so later rows in it do not run.
                                CloseSQLConnection(connection);
                            }
                        }
                    }
                }

                string exportsFolder = Path.Combine(ConfigurationManager.AppSettings.Get("DataFolder"), "Exports");

                if (!hasError)
                {

                    Log("================================================================================");
                    Log("Sql insert completed successfully!");
                    Log("================================================================================");


                    // The short name is what follows the last backslash, e.g. "items.csv"; its
                    // result file is then "items.csvSuccess.txt" beside the moved file.
                    int lastSlashPosition = fileName.LastIndexOf("\\") + 1;
                    string fileNameOnly = fileName.Substring(lastSlashPosition);

                    string fileLocation = exportsFolder + "/SuccessfulSqlImports/" + fileNameOnly;

                    // The StreamWriter constructor creates or overwrites the result file; the
                    // SuccessfulSqlImports folder must already exist.
                    StreamWriter successWriter = new StreamWriter(fileLocation + "Success.txt");
                    successWriter.WriteLine("Telrenix data successfully written to: " + tableToInsertInto);
                    successWriter.WriteLine(importInformationString);
                    successWriter.Close();


                    //Delete the file
                    if (File.Exists(fileLocation))
                    {
                        File.Delete(fileLocation);
                    }

                    //Move the file to the SuccessfulSqlImports folder
                    File.Move(fileName, fileLocation);
                }
                else
                {
                    Log("================================================================================");
                    Log("Sql insert failed!");
                    Log("================================================================================");

                    int lastSlashPosition = fileName.LastIndexOf("\\") + 1;
                    string fileNameOnly = fileName.Substring(lastSlashPosition);

                    string fileLocation = exportsFolder + "/FailedSqlImports/" + fileNameOnly;
                    StreamWriter errorWriter = new StreamWriter(fileLocation + "Error.txt");
                    errorWriter.WriteLine("Telrenix data failed to import to SQL table: " + tableToInsertInto);
                    errorWriter.WriteLine(errorMessage);
                    errorWriter.WriteLine(importInformationString);
                    errorWriter.Close();

                    //Delete the file
                    if (File.Exists(fileLocation))
                    {
                        File.Delete(fileLocation);
                    }

                    //Move the file to the FailedSqlImports folder
                    File.Move(fileName, fileLocation);

                    // The first failed file ends the run, so later files stay in SqlImports until
                    // the next call.
                    break;
                }
            }
        }

        /// <summary>
        /// Quotes a possibly dotted name one part at a time. Each part is trimmed, one enclosing
        /// pair of brackets is removed with "]]" turned back into "]", and QuoteIdentifier wraps it
        /// in brackets, doubling any "]" inside. "dbo.[my table]" becomes "[dbo].[my table]" and
        /// "a]b" becomes "[a]]b]". Dots always separate parts, even inside brackets, so "[a.b]" is
        /// split in two.
        /// </summary>
        private static string QuoteSqlName(string name)
        {
            var builder = new SqlCommandBuilder();
            return string.Join(".", name.Split('.').Select(part =>
            {
                var p = part.Trim();
                if (p.Length >= 2 && p.StartsWith("[") && p.EndsWith("]"))
                    p = p.Substring(1, p.Length - 2).Replace("]]", "]");
                return builder.QuoteIdentifier(p);
            }));
        }

        /// <summary>
        /// Posts each file in Exports whose name contains docType as an SAP document. docType
        /// must be "order", "quote" or "credit". Any other value leaves oDocument null, so the files
        /// are skipped and left in place.
        /// </summary>
        public void ImportSAPDocuments(string docType, bool removeOutOfStockItems = false)
        {
            // Each matching file is one document: its first row is the header, each later row is a
            // line, and document-level values come from the first data row. One company connection
            // serves every file, and files are posted one by one until the first failure.
            dynamic myConnection = null;

            // The logged pattern is informational only; the filter below is a substring test on
            // the name, not a wildcard match.
            Log("Getting order files: " + ConfigurationManager.AppSettings.Get("DataFolder") + "\\Exports\\*" + docType + "*.csv");

            // Process the list of files found in the directory.
            string[] fileEntries = Directory.GetFiles(ConfigurationManager.AppSettings.Get("DataFolder") + "\\Exports\\");
            List<string> fileList = new List<string>();

            foreach (string fileName in fileEntries)
            {
                // This is a case-sensitive substring test on the file's name.
                if (fileName.Substring(fileName.LastIndexOf("\\") + 1).Contains(docType))
                {
                    fileList.Add(fileName);
                }
            }

            var files = fileList.ToArray();
            Log("Count of files found:" + files.Length);

            // Returning before OpenConnection means no company connection is made when there is
            // nothing to post.
            if (files.Length == 0)
            {
                Log("No " + docType + " files found to process.");
                return;
            }

            //Only connect if there are orders to import
            if (files.Length != 0)
            {
                // GetBusinessObject is called on the result, so ConnectionType must be SAP for
                // this import.
                myConnection = OpenConnection();

                foreach (string fileName in files)
                {
                    Documents oDocument = null;

                    try
                    {
                        // docType is matched here exactly and case-sensitively, while the file
                        // filter above used the same text as a substring.
                        if (docType.Equals("order"))
                            oDocument = myConnection.GetBusinessObject(BoObjectTypes.oOrders);
                        else if (docType.Equals("quote"))
                            oDocument = myConnection.GetBusinessObject(BoObjectTypes.oQuotations);
                        else if (docType.Equals("credit"))
                            oDocument = myConnection.GetBusinessObject(BoObjectTypes.oCreditNotes);
                    }
                    catch (System.Runtime.InteropServices.COMException cex)
                    {
                        // A COM failure leaves oDocument null, so the file is skipped and stays in
                        // Exports for the next call.
                        Log("COM Exception thrown: Error code: " + cex.ErrorCode + ". Message: " + cex.Message);
                    }

                    if (oDocument != null)
                    {
                        // Values set on oDocument_Line fill its current line, and the Add call
                        // after each row moves on to a fresh line for the next row.
                        Document_Lines oDocument_Line = oDocument.Lines;

                        Log("Processing order: " + fileName);

                        string[] csvheader = new string[0];
                        Dictionary<string, List<string>> csvList = new Dictionary<string, List<string>>();

                        // The header row is split on raw commas, while data rows go through
                        // ReadFields, which handles quoted fields, so header names cannot contain
                        // quotes or commas.
                        using (TextFieldParser csvReader = new TextFieldParser(fileName))
                        {
                            csvReader.TextFieldType = FieldType.Delimited;
                            csvReader.SetDelimiters(new string[] { "," });

                            int csvLoopCounter = 0;

                            while (!csvReader.EndOfData)
                            {
                                if (csvLoopCounter == 0)
                                {
                                    //Get the headers here, so we can add them into a dictionary format
                                    csvheader = csvReader.ReadLine().Split(',');
                                    // We processed header
                                    foreach (var headerItem in csvheader)
                                    {
                                        csvList.Add(headerItem, new List<string>());
                                    }
                                }
                                else
                                {
                                    //Read the CSV Data
                                    var columnCounter = 0;
                                    foreach (var lineItem in csvReader.ReadFields())
                                    {
                                        // A data row with more fields than headers runs past
                                        // csvheader and throws outside any try, ending the method;
                                        // a row with fewer fields leaves that column's list short,
                                        // and reading it later by row index fails inside the line
                                        // loop.
                                        csvList[csvheader[columnCounter]].Add(lineItem);

                                        columnCounter++;
                                    }
                                }

                                csvLoopCounter++;
                            }
                        }

                        bool hasError = false;

                        var resultMessage = "";

                        //Numbers in the file always use a dot as decimal separator
                        CultureInfo culture = (CultureInfo)CultureInfo.CurrentCulture.Clone();
                        culture.NumberFormat.CurrencyDecimalSeparator = ".";
                        culture.NumberFormat.NumberDecimalSeparator = ".";
                        culture.NumberFormat.CurrencyGroupSeparator = "";
                        culture.NumberFormat.NumberGroupSeparator = "";
                        Thread.CurrentThread.CurrentCulture = culture;
                        Thread.CurrentThread.CurrentUICulture = culture;

                        bool pricesIncludeTax = false;

                        var outstanding = "Outstanding items:";
                        try
                        {
                            // "Customer code", "ID" and "Discount" are required; a missing one
                            // throws KeyNotFoundException, caught below, which marks the document
                            // failed while the line loop still runs.
                            oDocument.CardCode = csvList["Customer code"][0];

                            if (csvList.ContainsKey("Address code"))
                                oDocument.ShipToCode = csvList["Address code"][0];

                            if (csvList.ContainsKey("Date"))
                                oDocument.DocDate = Convert.ToDateTime(csvList["Date"][0]);

                            if (csvList.ContainsKey("Rep code"))
                                oDocument.SalesPersonCode = Int32.Parse(csvList["Rep code"][0]);

                            if (csvList.ContainsKey("Owner code"))
                                oDocument.DocumentsOwner = Int32.Parse(csvList["Owner code"][0]);

                            if (csvList.ContainsKey("Due date"))
                                oDocument.DocDueDate = Convert.ToDateTime(csvList["Due date"][0]);

                            if (csvList.ContainsKey("Currency"))
                                oDocument.DocCurrency = csvList["Currency"][0];

                            if (csvList.ContainsKey("Transport code"))
                                oDocument.TransportationCode = Int32.Parse(csvList["Transport code"][0]);

                            // Only the exact text "True" turns on tax-inclusive prices; "true" or
                            // "1" leaves them off.
                            if (csvList.ContainsKey("Prices include tax") && csvList["Prices include tax"][0] == "True")
                                pricesIncludeTax = true;

                            if (csvList.ContainsKey("Confirmed"))
                                oDocument.Confirmed = (SAPbobsCOM.BoYesNoEnum)Int32.Parse(csvList["Confirmed"][0]);

                            oDocument.Reference1 = csvList["ID"][0];
                            // Discount is parsed with the thread culture set above, so "5.5" reads
                            // as 5.5.
                            oDocument.DiscountPercent = float.Parse(csvList["Discount"][0]);

                            if (csvList.ContainsKey("Comment"))
                                oDocument.Comments = csvList["Comment"][0];

                            //Fix to make sure a Customer Reference field writes over if its empty
                            if (csvList.ContainsKey("Reference"))
                            {
                                // NumAtCard is cut to its first 25 characters, so a 30-character
                                // reference loses its last 5.
                                if (csvList["Reference"][0].Length > 25)
                                {
                                    oDocument.NumAtCard = csvList["Reference"][0].Substring(0, 25);
                                }
                                else
                                {
                                    oDocument.NumAtCard = csvList["Reference"][0];
                                }
                            }
                            else if (!csvList.ContainsKey("Reference") && csvList.ContainsKey("ID"))
                            {
                                // Without a Reference column, the ID becomes the customer
                                // reference.
                                oDocument.NumAtCard = csvList["ID"][0];
                            }

                            // Every column whose name starts with "U_" is written to the
                            // document's user field of the same name with the first row's value,
                            // so a column "U_Source" sets the user field "U_Source".
                            foreach (var udfItem in csvList.Keys)
                            {
                                if (udfItem.StartsWith("U_"))
                                    oDocument.UserFields.Fields.Item(udfItem).Value = csvList[udfItem][0];
                            }
                        }
                        catch (Exception e)
                        {
                            Log("Error occorred while assigning header values:" + e.ToString());
                            resultMessage += "Error occorred while assigning header values:" + e.ToString() + "\n";
                            hasError = true;
                        }

                        // Each data row becomes one line, counted through the ID column, which
                        // holds one entry per data row.
                        for (var i = 0; i < csvList["ID"].Count(); i++)
                        {
                            try
                            {
                                string itemCode = csvList["Product code"][i];
                                // Quantities use the dot culture, so "2.5" is 2.5 units; an
                                // unparsable value throws and stops all line processing for the
                                // document.
                                float itemQuantity = float.Parse(csvList["Quantity"][i], culture);
                                bool shouldAddItem = false;

                                // With removeOutOfStockItems, each line is checked against stock.
                                // The item's total QuantityOnStock is used, or the InStock of the
                                // row's warehouse when a Warehouse code column exists and the item
                                // has that warehouse; a warehouse with no match keeps the total.
                                // An item the company does not know is dropped without being
                                // listed as outstanding.
                                if (removeOutOfStockItems)
                                {

                                    Items oItem = (Items)myConnection.GetBusinessObject(BoObjectTypes.oItems);
                                    if (oItem.GetByKey(itemCode))
                                    {
                                        double itemStockLevel = oItem.QuantityOnStock;

                                        //Warehouse stock level
                                        if (csvList.ContainsKey("Warehouse code"))
                                        {
                                            var warehouseCodeString = csvList["Warehouse code"][i];

                                            ItemWarehouseInfo warehouseInfo = oItem.WhsInfo;

                                            int warehouseCount = warehouseInfo.Count;
                                            for (int w = 0; w < warehouseCount; w++)
                                            {
                                                warehouseInfo.SetCurrentLine(w);

                                                if (warehouseInfo.WarehouseCode == warehouseCodeString)
                                                {
                                                    itemStockLevel = warehouseInfo.InStock;
                                                    Log("Stock level for item " + itemCode + " in warehouse " + warehouseCodeString + " is " + itemStockLevel + " - Stock requested: " + itemQuantity);
                                                    break;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            Log("Stock level for item " + itemCode + " across ALL WAREHOUSES is " + itemStockLevel + " - Stock requested: " + itemQuantity);
                                        }

                                        //Adjust the order quantity to match available stock (based on the warehouse and overall SKU availibility)
                                        if (itemStockLevel < itemQuantity)
                                        {
                                            // With 4 in stock and 10 requested, the line is cut to
                                            // 4 and "<code>: 6" is added to the outstanding text;
                                            // with stock at or below 0, the line is dropped and
                                            // the full 10 is listed.
                                            if (itemStockLevel > 0)
                                            {
                                                Log("Not enough stock available of this product! We are only ordering " + itemStockLevel + " rather.");
                                                var changeAmount = itemQuantity - itemStockLevel;
                                                // Rounding to one decimal keeps the listed shortfall
                                                // short, e.g. 2.25 becomes 2.2 under Math.Round's
                                                // default round-half-to-even.
                                                outstanding = outstanding + "\n" + itemCode + ": " + Math.Round(changeAmount, 1);

                                                //Reset the itemQuantity to available stockLevel
                                                itemQuantity = (float)itemStockLevel;

                                                shouldAddItem = true;
                                            }
                                            else
                                            {
                                                Log("Zero stock available for this product! Not processing this line. Adding this to the comment section.");
                                                outstanding = outstanding + "\n" + itemCode + ": " + Math.Round(itemQuantity, 1);
                                            }
                                        }
                                        else
                                        {
                                            Log("Ordering: " + itemQuantity + " for " + itemCode);
                                            shouldAddItem = true;
                                        }
                                    }
                                    else
                                    {
                                        Log("Item not found: " + itemCode);
                                    }
                                }

                                //Add orders if shouldAddItem is true OR if we're not checking the order and adjusting the item quantity (removeOutOfStockItems = false)
                                if (shouldAddItem || !removeOutOfStockItems)
                                {

                                    oDocument_Line.ItemCode = itemCode;

                                    // BackOrder is set to yes on every line.
                                    oDocument_Line.BackOrder = SAPbobsCOM.BoYesNoEnum.tYES;

                                    oDocument_Line.Quantity = itemQuantity;

                                    //Remove the tax from the prices if they include it
                                    if (pricesIncludeTax)
                                    {
                                        // Tax is a percentage, so Tax "15" gives a factor of 1.15
                                        // and a Unit price of "115" becomes about 100. The reduced
                                        // prices are stored back into csvList as strings in the
                                        // thread's dot culture, so the parses below read them
                                        // again correctly.
                                        float taxFactor = (float)(float.Parse(csvList["Tax"][i], culture) / 100.0 + 1.0);
                                        csvList["Unit price"][i] = (float.Parse(csvList["Unit price"][i], culture) / taxFactor).ToString();
                                        csvList["List price"][i] = (float.Parse(csvList["List price"][i], culture) / taxFactor).ToString();
                                    }

                                    // When the unit price is above the list price, the unit price
                                    // is used with the line discount forced to 0. Otherwise the
                                    // list price is used with the file's line discount, so list
                                    // 100, unit 90 and discount 10 post at 100 less 10 percent.
                                    // The discount is touched only when its column exists.
                                    if (float.Parse(csvList["Unit price"][i], culture) > float.Parse(csvList["List price"][i], culture))
                                    {
                                        oDocument_Line.UnitPrice = float.Parse(csvList["Unit price"][i], culture);
                                        oDocument_Line.Price = float.Parse(csvList["Unit price"][i], culture);

                                        if (csvList.ContainsKey("Line discount percentage"))
                                            oDocument_Line.DiscountPercent = 0;
                                    }
                                    else
                                    {
                                        oDocument_Line.UnitPrice = float.Parse(csvList["List price"][i], culture);
                                        oDocument_Line.Price = float.Parse(csvList["List price"][i], culture);
                                        if (csvList.ContainsKey("Line discount percentage"))
                                            oDocument_Line.DiscountPercent = float.Parse(csvList["Line discount percentage"][i], culture);
                                    }

                                    if (csvList.ContainsKey("Warehouse code"))
                                        oDocument_Line.WarehouseCode = csvList["Warehouse code"][i];

                                    // These columns are document-wide, so every line takes the
                                    // first row's value. Line currency is taken from each row.
                                    if (csvList.ContainsKey("Address code"))
                                        oDocument_Line.ShipToCode = csvList["Address code"][0];

                                    if (csvList.ContainsKey("Costing code 1"))
                                        oDocument_Line.CostingCode = csvList["Costing code 1"][0];

                                    if (csvList.ContainsKey("Costing code 2"))
                                        oDocument_Line.CostingCode2 = csvList["Costing code 2"][0];

                                    if (csvList.ContainsKey("Costing code 3"))
                                        oDocument_Line.CostingCode3 = csvList["Costing code 3"][0];

                                    if (csvList.ContainsKey("Costing code 4"))
                                        oDocument_Line.CostingCode4 = csvList["Costing code 4"][0];

                                    if (csvList.ContainsKey("Costing code 5"))
                                        oDocument_Line.CostingCode5 = csvList["Costing code 5"][0];

                                    if (csvList.ContainsKey("Line currency"))
                                        oDocument_Line.Currency = csvList["Line currency"][i];

                                    // These link a line to a base document by entry, line and
                                    // object type; each is set only when that row's cell is
                                    // non-empty, and a non-numeric cell throws.
                                    if (csvList.ContainsKey("SAP Quote Number") && csvList["SAP Quote Number"][i] != "")
                                        oDocument_Line.BaseEntry = Int32.Parse(csvList["SAP Quote Number"][i]);

                                    if (csvList.ContainsKey("SAP Quote Line Number") && csvList["SAP Quote Line Number"][i] != "")
                                        oDocument_Line.BaseLine = Int32.Parse(csvList["SAP Quote Line Number"][i]);

                                    if (csvList.ContainsKey("SAP Base Type") && csvList["SAP Base Type"][i] != "")
                                        oDocument_Line.BaseType = Int32.Parse(csvList["SAP Base Type"][i]);

                                    // Add keeps the filled values as a line and opens the next
                                    // one.
                                    oDocument_Line.Add();
                                }
                            }
                            catch (Exception e)
                            {
                                Log("Error occorred while assigning line item values:" + e.ToString());
                                resultMessage += "Error occorred while assigning line item values:" + e.ToString();
                                hasError = true;
                                // The first bad line stops line processing. The document is not
                                // added, and fails with the error recorded.
                                break; //We've got line item  madness
                            }
                        }

                        //Now that we've processed the import, lets record any out of stock items in the order comment
                        if (outstanding != "Outstanding items:")
                        {
                            //Add the comment if we need to:
                            if (removeOutOfStockItems)
                            {
                                //Write the out of stock line item explanation to the comment if we're tweaking item quantity
                                //Limit the comment to 100 characters if we're adding a default comment
                                if (outstanding.Length >= 100)
                                {
                                    // A text of 100 characters or more is cut to its first 100 and
                                    // followed by "...", giving 103 characters in all.
                                    outstanding = outstanding.Substring(0, 100) + "...";
                                }
                                Log("Attempting to add out of stock lines as a comment:" + outstanding);
                                oDocument.Comments = outstanding;
                            }
                        }

                        // The document's XML is logged before posting, whether or not an error was
                        // already recorded.
                        Log("XML of document to post:\n\n" + oDocument.GetAsXML());

                        // Add returns 0 on success. Any other value is an error, and its text
                        // comes from the company's last error. A document with an error
                        // already recorded is not added.
                        int res = hasError ? -1 : oDocument.Add();

                        Log("Response code: " + res);

                        if (hasError)
                        {
                            Log(resultMessage);
                        }
                        else if (res != 0)
                        {
                            // GetLastErrorDescription gives the company's text for the failed Add,
                            // appended to any earlier message.
                            resultMessage = resultMessage + myConnection.GetLastErrorDescription();

                            Log(resultMessage);

                            hasError = true;
                        }
                        else
                        {
                            Log("Document import successful");

                            // GetNewObjectKey returns the key of the document just added, which is
                            // logged as its DocEntry.
                            string newKey = myConnection.GetNewObjectKey();

                            resultMessage = newKey;

                            Log("New DocEntry: " + newKey);

                            if (docType.Equals("order"))
                            {
                                try
                                {
                                    // A second company connection is opened only to look up the
                                    // DocNum, which is reported back in place of the DocEntry; any
                                    // failure is only logged and leaves the DocEntry as the
                                    // result.
                                    dynamic tempConnection = OpenConnection();

                                    Recordset rs = tempConnection.GetBusinessObject(BoObjectTypes.BoRecordset);

                                    //Needs to be pulled by DocEntry
                                    if (ConfigurationManager.AppSettings.Get("AuthenticationType") == "HANADB")
                                    {
                                        rs.DoQuery("Select ORDR.\"DocNum\" FROM ORDR WHERE ORDR.\"DocEntry\" = '" + newKey + "'");
                                    }
                                    else
                                    {
                                        rs.DoQuery("Select ORDR.DocNum FROM ORDR WHERE ORDR.DocEntry = '" + newKey + "'");
                                    }

                                    // Field 0 of the first returned row holds the DocNum.
                                    string newDocNum = rs.Fields.Item(0).Value.ToString();
                                    tempConnection.Disconnect();

                                    Log("New DocNum: " + newDocNum);

                                    resultMessage = newDocNum;
                                }
                                catch (Exception ex)
                                {
                                    Log("Failed to get the order number back:" + ex.ToString());
                                }
                            }
                        }

                        int lastSlashPosition = fileName.LastIndexOf("\\") + 1;
                        string fileNameOnly = fileName.Substring(lastSlashPosition);

                        // The folder name is title-cased from docType, with "Credit" changed to
                        // "CreditNote", so an order goes to Exports/SuccessfulOrderImports or
                        // FailedOrderImports and a credit to SuccessfulCreditNoteImports or
                        // FailedCreditNoteImports; these folders must already exist.
                        string docTypeTitle = char.ToUpper(docType[0]) + docType.Substring(1);
                        if (docTypeTitle.Equals("Credit"))
                        {
                            docTypeTitle = "CreditNote";
                        }

                        // The failure path is built for every document but used only when it
                        // fails.
                        string failLocation = fileName.Substring(0, lastSlashPosition) + "/Failed" + docTypeTitle + "Imports/" + fileNameOnly;

                        if (!hasError)
                        {
                            Log("================================================================================");
                            Log(docTypeTitle + " post completed successfully!");
                            Log("================================================================================");

                            string fileLocation = fileName.Substring(0, lastSlashPosition) + "/Successful" + docTypeTitle + "Imports/" + fileNameOnly;

                            // The result record is written as indented JSON beside the moved file,
                            // e.g. "order_15.csvSuccess.txt"; the reported number is the DocNum
                            // for orders when the lookup succeeds, and the new key otherwise.
                            DocumentResult documentResult = new DocumentResult();
                            documentResult.erpStatusForSubmittedDocument = true;
                            if (docType.Equals("order"))
                                documentResult.messageReceivedFromERP = "Telrenix order #" + csvList["ID"][0] + " successfully imported into SAP Business One as sales order " + resultMessage;
                            else if (docType.Equals("quote"))
                                documentResult.messageReceivedFromERP = "Telrenix quote #" + csvList["ID"][0] + " successfully imported into SAP Business One as quote " + resultMessage;
                            else if (docType.Equals("credit"))
                                documentResult.messageReceivedFromERP = "Telrenix credit request #" + csvList["ID"][0] + " successfully imported into SAP Business One as credit note " + resultMessage;
                            documentResult.allocatedDocumentNumber = resultMessage;
                            documentResult.telrenixDocumentType = docType;
                            documentResult.telrenixDocumentNumber = csvList["ID"][0];
                            // "h" and "tt" give a 12-hour clock, with an hour that is not
                            // zero-padded and the thread culture's AM/PM designator.
                            documentResult.erpServerTimeStamp = DateTime.Now.ToString("yyyy-MM-dd h:mm:ss tt");
                            documentResult.responseErrorCode = "";
                            documentResult.responseErrorMessage = "";
                            documentResult.erpUser = ConfigurationManager.AppSettings.Get("SAPUserName");
                            if (csvList.ContainsKey("Address code"))
                                documentResult.customer = csvList["Customer code"][0] + " " + csvList["Address code"][0];
                            else
                                documentResult.customer = csvList["Customer code"][0];

                            // Unlike SQLImports, no earlier file is deleted first, so a file of
                            // the same name already in the destination makes File.Move throw.
                            WriteOrderResultFile(fileLocation + "Success.txt", documentResult);

                            //Move the file to the Successful imports folder
                            File.Move(fileName, fileLocation);
                        }
                        else
                        {
                            Log("================================================================================");
                            Log(docTypeTitle + " post failed!");
                            Log("================================================================================");

                            DocumentResult documentResult = new DocumentResult();
                            documentResult.erpStatusForSubmittedDocument = false;
                            // The failure message carries resultMessage, which holds either the
                            // collected exception texts or the company's error description.
                            if (docType.Equals("order"))
                                documentResult.messageReceivedFromERP = "Telrenix order #" + csvList["ID"][0] + " failed to import into SAP Business One. Response: " + resultMessage;
                            else if (docType.Equals("quote"))
                                documentResult.messageReceivedFromERP = "Telrenix quote #" + csvList["ID"][0] + " failed to import into SAP Business One. Response: " + resultMessage;
                            else if (docType.Equals("credit"))
                                documentResult.messageReceivedFromERP = "Telrenix credit request #" + csvList["ID"][0] + " failed to import into SAP Business One. Response: " + resultMessage;
                            documentResult.allocatedDocumentNumber = "";
                            documentResult.telrenixDocumentType = docType;
                            documentResult.telrenixDocumentNumber = csvList["ID"][0];
                            documentResult.erpServerTimeStamp = DateTime.Now.ToString("yyyy-MM-dd h:mm:ss tt");
                            documentResult.responseErrorCode = "";
                            documentResult.responseErrorMessage = resultMessage;
                            documentResult.erpUser = ConfigurationManager.AppSettings.Get("SAPUserName");
                            if (csvList.ContainsKey("Address code"))
                                documentResult.customer = csvList["Customer code"][0] + " " + csvList["Address code"][0];
                            else
                                documentResult.customer = csvList["Customer code"][0];

                            WriteOrderResultFile(failLocation + "Error.txt", documentResult);

                            //Move the file to the Errors folder
                            File.Move(fileName, failLocation);

                            hasError = true;

                            // The first failed document ends the loop, so the remaining files stay
                            // in Exports until the next call.
                            break;
                        }
                    }
                }
            }

            // myConnection is null here only if OpenConnection returned null.
            if (myConnection != null)
            {
                myConnection.Disconnect();
            }
        }

        /// <summary>
        /// Every call reads the whole log into memory to count its lines. Past 100000 lines, the
        /// file is emptied and rewritten from index 50000 on, so the oldest 50000 lines are
        /// dropped; at 100001 lines, 50001 remain before the new entry is appended.
        /// </summary>
        public static void Log(string logMessage)
        {
            string logFile = ConfigurationManager.AppSettings.Get("DataFolder") + "\\log.txt";

            //Manage the log file: 
            var lineCount = 0;
            try
            {
                //Manage the log file: Get a count of the log file, if its more than 100k, clear the file and then add back all but the first 50k lines
                var lines = File.ReadAllLines(logFile);
                lineCount = lines.Length;  // to find count.

                if (lineCount > 100000)
                {
                    StreamWriter sw = File.CreateText(logFile);
                    sw.Write("");
                    sw.Close();

                    using (StreamWriter sw1 = File.AppendText(logFile))
                        for (var i = 50000; i < lineCount; i++)
                        {
                            sw1.WriteLine(lines[i]);
                        }
                }
            }
            catch
            {
                // Any failure while reading or trimming, such as a log that does not exist yet, is
                // ignored; AppendText below creates the file, but a missing DataFolder makes it
                // throw to the caller.
                lineCount = 0;
            }

            using (StreamWriter sw = File.AppendText(logFile))
            {
                // The date and time use the current thread culture's short date and long time
                // patterns.
                sw.WriteLine("{0} {1}: {2}", DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString(), logMessage);
            }
        }

        /// <summary>
        /// Serialises the result with Json.NET as indented JSON and creates or overwrites the file
        /// at fileLocation, whose folder must already exist.
        /// </summary>
        public static void WriteOrderResultFile(string fileLocation, DocumentResult documentResult)
        {
            string jsonResult = JsonConvert.SerializeObject(documentResult, Formatting.Indented);

            // create a writer and open the file
            using (StreamWriter outputWriter = File.CreateText(fileLocation))
            {
                outputWriter.WriteLine(jsonResult);
            }
        }

    }
}
