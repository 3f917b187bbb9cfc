// Stand-in for System.Data.OracleClient.OracleConnection: maps an Oracle connection string
// (Data Source=//host:port/database;User Id=..;Password=..) to a PostgreSQL connection over Npgsql.
using System.Data.Common;
using System.Text.RegularExpressions;
using Npgsql;

namespace System.Data.OracleClient
{
    /// <summary>
    /// Only a Data Source shaped host:port/database (leading slashes and port optional) is accepted
    /// here; a TNS alias or descriptor, which the real OracleConnection resolves, throws
    /// ArgumentException instead.
    /// </summary>
    public sealed class OracleConnection : DbConnection
    {
        internal readonly NpgsqlConnection Npgsql = new NpgsqlConnection();
        private string connectionString;

        public OracleConnection() { }
        public OracleConnection(string connectionString) { ConnectionString = connectionString; }

        public override string ConnectionString
        {
            get { return connectionString; }
            set { connectionString = value; Npgsql.ConnectionString = ToNpgsql(value); }
        }

        internal static string ToNpgsql(string oracle)
        {
            var source = new DbConnectionStringBuilder { ConnectionString = oracle ?? "" };
            var target = new NpgsqlConnectionStringBuilder();
            object value;
            if (source.TryGetValue("Data Source", out value))
            {
                Match m = Regex.Match((string)value, @"^/*([^:/]+)(?::(\d+))?/(.+)$");
                if (!m.Success) throw new ArgumentException("Data Source must read //host:port/database: " + value);
                target.Host = m.Groups[1].Value;
                if (m.Groups[2].Success) target.Port = int.Parse(m.Groups[2].Value);
                target.Database = m.Groups[3].Value;
            }
            if (source.TryGetValue("User Id", out value)) target.Username = (string)value;
            if (source.TryGetValue("Password", out value)) target.Password = (string)value;
            return target.ConnectionString;
        }

        public override string Database { get { return Npgsql.Database; } }
        public override string DataSource { get { return Npgsql.DataSource; } }
        public override string ServerVersion { get { return Npgsql.ServerVersion; } }
        public override ConnectionState State { get { return Npgsql.State; } }
        public override void Open() { Npgsql.Open(); }
        public override void Close() { Npgsql.Close(); }
        public override void ChangeDatabase(string databaseName) { Npgsql.ChangeDatabase(databaseName); }
        protected override DbCommand CreateDbCommand() { return new OracleCommand { Connection = this }; }
        /// <summary>
        /// The real class begins an Oracle transaction; this stub throws NotSupportedException for
        /// every isolation level.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) { throw new NotSupportedException("The complaints DAL uses no transactions."); }
        protected override void Dispose(bool disposing) { if (disposing) Npgsql.Dispose(); base.Dispose(disposing); }
    }
}
