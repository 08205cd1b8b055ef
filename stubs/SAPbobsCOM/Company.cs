// Stand-in for SAP Business One's DI API (SAPbobsCOM): the company. SAP Business One keeps a
// company's data in a SQL Server database, which this reaches with System.Data.SqlClient. No
// licence server is here, so a company that names one never connects.
using System;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.InteropServices;

namespace SAPbobsCOM
{
    public class Company
    {
        private SqlConnection connection;
        private int lastErrorCode;
        private string lastErrorDescription = "";
        internal string newObjectKey = "";

        public string Server { get; set; }
        public string CompanyDB { get; set; }
        public string SLDServer { get; set; }
        public string LicenseServer { get; set; }
        public string DbUserName { get; set; }
        public string DbPassword { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public BoDataServerTypes DbServerType { get; set; }
        public bool UseTrusted { get; set; }

        public int Connect()
        {
            if (!string.IsNullOrEmpty(LicenseServer))
            {
                return SetLastError(-1, "The licence server " + LicenseServer + " refused the connection");
            }
            try
            {
                // Only the database login is used; UserName, Password, UseTrusted, SLDServer and
                // DbServerType are never read, where the DI API also signs in the Business One
                // user.
                var builder = new SqlConnectionStringBuilder();
                builder.DataSource = Server;
                builder.InitialCatalog = CompanyDB;
                builder.UserID = DbUserName ?? "";
                builder.Password = DbPassword ?? "";
                connection = new SqlConnection(builder.ConnectionString);
                connection.Open();
                return SetLastError(0, "");
            }
            catch (SqlException e)
            {
                connection = null;
                return SetLastError(e.Number, e.Message);
            }
        }

        public void Disconnect()
        {
            if (connection != null)
            {
                connection.Close();
                connection = null;
            }
        }

        public int GetLastErrorCode()
        {
            return lastErrorCode;
        }

        public string GetLastErrorDescription()
        {
            return lastErrorDescription;
        }

        public string GetNewObjectKey()
        {
            return newObjectKey;
        }

        public object GetBusinessObject(BoObjectTypes objectType)
        {
            if (connection == null)
            {
                throw new COMException("You are not connected to a company", -2147467259);
            }
            if (objectType == BoObjectTypes.BoRecordset)
            {
                return new Recordset(this);
            }
            if (objectType == BoObjectTypes.oItems)
            {
                return new Items(this);
            }
            // Every other object type gives a Documents, where the DI API gives the object of that
            // type.
            return new Documents(this, objectType);
        }

        internal int SetLastError(int code, string description)
        {
            lastErrorCode = code;
            lastErrorDescription = description;
            return code;
        }

        /// <summary>
        /// Runs the SQL with the values as parameters @p0, @p1 and so on.
        /// </summary>
        internal DataTable Query(string sql, params object[] values)
        {
            var table = new DataTable();
            new SqlDataAdapter(Command(sql, values)).Fill(table);
            return table;
        }

        internal void Execute(string sql, params object[] values)
        {
            Command(sql, values).ExecuteNonQuery();
        }

        private SqlCommand Command(string sql, object[] values)
        {
            var command = new SqlCommand(sql, connection);
            for (var i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            }
            return command;
        }
    }
}
