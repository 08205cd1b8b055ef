// Stand-in for System.Data.OracleClient, which needs Oracle's native client and an Oracle server,
// neither of which can be had here. Only the members ZenlaNor calls. The connection opens the ODBC
// data source named by the part of Data Source after the '/', with User ID and Password.
using System.Data.Common;
using System.Data.Odbc;

namespace System.Data.OracleClient
{
    public sealed class OracleConnectionStringBuilder : DbConnectionStringBuilder
    {
        public string DataSource
        {
            get { return Get("Data Source"); }
            set { this["Data Source"] = value; }
        }

        public string UserID
        {
            get { return Get("User ID"); }
            set { this["User ID"] = value; }
        }

        public string Password
        {
            get { return Get("Password"); }
            set { this["Password"] = value; }
        }

        public bool IntegratedSecurity
        {
            // An unset Integrated Security gives Get an empty string, which Convert.ToBoolean
            // rejects with FormatException; the library's builder reports false.
            get { return Convert.ToBoolean(Get("Integrated Security")); }
            set { this["Integrated Security"] = value; }
        }

        private string Get(string keyword)
        {
            object value;
            return TryGetValue(keyword, out value) ? Convert.ToString(value) : "";
        }
    }

    /// <summary>
    /// Unlike the library's OracleConnection, this class derives from nothing and has no Dispose,
    /// so it cannot stand in a using block.
    /// </summary>
    public sealed class OracleConnection
    {
        private OdbcConnection odbcConnection = new OdbcConnection();

        public string ConnectionString { get; set; }

        public ConnectionState State
        {
            get { return odbcConnection.State; }
        }

        public void Open()
        {
            var builder = new OracleConnectionStringBuilder { ConnectionString = ConnectionString };
            var dataSource = builder.DataSource;
            // Integrated Security is never read here, so User ID and Password always go to the
            // driver, where the library, with Integrated Security true, uses operating-system
            // authentication instead.
            odbcConnection.ConnectionString = "DSN=" + dataSource.Substring(dataSource.IndexOf('/') + 1) + ";UID=" + builder.UserID + ";PWD=" + builder.Password;
            odbcConnection.Open();
        }

        public void Close()
        {
            odbcConnection.Close();
        }

        internal OdbcConnection OdbcConnection
        {
            get { return odbcConnection; }
        }
    }

    public sealed class OracleCommand
    {
        private OdbcCommand odbcCommand;

        public OracleCommand(string commandText, OracleConnection connection)
        {
            odbcCommand = new OdbcCommand(commandText, connection.OdbcConnection);
        }

        public CommandType CommandType
        {
            get { return odbcCommand.CommandType; }
            set { odbcCommand.CommandType = value; }
        }

        public int CommandTimeout
        {
            get { return odbcCommand.CommandTimeout; }
            set { odbcCommand.CommandTimeout = value; }
        }

        public OracleDataReader ExecuteReader()
        {
            return new OracleDataReader(odbcCommand.ExecuteReader());
        }
    }

    /// <summary>
    /// Hands each call on to the ODBC data reader of the query.
    /// </summary>
    public sealed class OracleDataReader : IDataRecord
    {
        private OdbcDataReader reader;

        internal OracleDataReader(OdbcDataReader reader)
        {
            this.reader = reader;
        }

        public bool Read() => reader.Read();
        public void Close() => reader.Close();
        public int FieldCount => reader.FieldCount;
        public object this[int i] => reader[i];
        public object this[string name] => reader[name];
        public string GetName(int i) => reader.GetName(i);
        public string GetDataTypeName(int i) => reader.GetDataTypeName(i);
        public Type GetFieldType(int i) => reader.GetFieldType(i);
        public object GetValue(int i) => reader.GetValue(i);
        public int GetValues(object[] values) => reader.GetValues(values);
        public int GetOrdinal(string name) => reader.GetOrdinal(name);
        public bool GetBoolean(int i) => reader.GetBoolean(i);
        public byte GetByte(int i) => reader.GetByte(i);
        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferOffset, int length) => reader.GetBytes(i, fieldOffset, buffer, bufferOffset, length);
        public char GetChar(int i) => reader.GetChar(i);
        public long GetChars(int i, long fieldOffset, char[] buffer, int bufferOffset, int length) => reader.GetChars(i, fieldOffset, buffer, bufferOffset, length);
        public Guid GetGuid(int i) => reader.GetGuid(i);
        public short GetInt16(int i) => reader.GetInt16(i);
        public int GetInt32(int i) => reader.GetInt32(i);
        public long GetInt64(int i) => reader.GetInt64(i);
        public float GetFloat(int i) => reader.GetFloat(i);
        public double GetDouble(int i) => reader.GetDouble(i);
        public string GetString(int i) => reader.GetString(i);
        public decimal GetDecimal(int i) => reader.GetDecimal(i);
        public DateTime GetDateTime(int i) => reader.GetDateTime(i);
        public IDataReader GetData(int i) => reader.GetData(i);
        public bool IsDBNull(int i) => reader.IsDBNull(i);
    }
}
