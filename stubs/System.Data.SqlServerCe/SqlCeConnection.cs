// Replacement for Microsoft SQL Server Compact's ADO.NET provider (System.Data.SqlServerCe), which no package
// registry serves: the connection hands on to Microsoft.Data.Sqlite, so an .ozr data file is an SQLite file here.
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// A connection to an .ozr data file; only its Data Source is handed on to SQLite.
    /// </summary>
    public class SqlCeConnection : SqliteConnection
    {
        private string _connectionString;

        public SqlCeConnection()
        {
        }

        public SqlCeConnection(string connectionString)
        {
            this.ConnectionString = connectionString;
        }

        /// <summary>
        /// The SQL Server Compact connection string; SQLite is given its Data Source alone.
        /// </summary>
        public override string ConnectionString
        {
            get
            {
                return this._connectionString;
            }
            set
            {
                this._connectionString = value;
                var builder = new SqlCeConnectionStringBuilder() { ConnectionString = value };
                base.ConnectionString = new SqliteConnectionStringBuilder() { DataSource = builder.DataSource }.ConnectionString;
            }
        }
    }

    /// <summary>
    /// Builds a SQL Server Compact connection string.
    /// </summary>
    public class SqlCeConnectionStringBuilder : Common.DbConnectionStringBuilder
    {
        public string DataSource
        {
            get { return this.ContainsKey("Data Source") ? (string)this["Data Source"] : null; }
            set { this["Data Source"] = value; }
        }

        // The two sizes stay in the string and do nothing on SQLite, whose files have no such limits.
        public int MaxDatabaseSize
        {
            get { return Convert.ToInt32(this["Max Database Size"]); }
            set { this["Max Database Size"] = value; }
        }

        public int TempFileMaxSize
        {
            get { return Convert.ToInt32(this["Temp File Max Size"]); }
            set { this["Temp File Max Size"] = value; }
        }
    }
}
