// Stand-in for System.Data.OracleClient.OracleCommand: runs text with :name binds on PostgreSQL, and
// calls a stored procedure (complaint_pkg.X) as the function of that name with its input parameters
// by name. A Cursor output's rows come back as the reader; other outputs (Returnvalue, o_Status...)
// are filled from the first row by name.
using System.Data.Common;
using System.Linq;
using Npgsql;

namespace System.Data.OracleClient
{
    public sealed class OracleCommand : DbCommand
    {
        private readonly OracleParameterCollection parameters = new OracleParameterCollection();

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbTransaction DbTransaction { get; set; }
        protected override DbParameterCollection DbParameterCollection { get { return parameters; } }
        public new OracleParameterCollection Parameters { get { return parameters; } }
        protected override DbParameter CreateDbParameter() { return new OracleParameter(); }
        /// <summary>
        /// Cancel does nothing here, whereas in System.Data.OracleClient it tries to stop the
        /// running command on the server.
        /// </summary>
        public override void Cancel() { }
        public override void Prepare() { }

        private bool IsInput(OracleParameter p) { return p.Direction == ParameterDirection.Input || p.Direction == ParameterDirection.InputOutput; }

        private NpgsqlCommand ToNpgsql()
        {
            var command = new NpgsqlCommand { Connection = ((OracleConnection)DbConnection).Npgsql, CommandTimeout = CommandTimeout, CommandText = CommandText };
            var inputs = parameters.Items.Where(IsInput).ToList();
            if (CommandType == CommandType.StoredProcedure)
            {
                command.CommandText = "SELECT * FROM " + CommandText.Trim() + "(" + string.Join(", ", inputs.Select(p => p.ParameterName + " => @" + p.ParameterName)) + ")";
            }
            foreach (OracleParameter p in inputs)
            {
                var np = new NpgsqlParameter(p.ParameterName, p.Value ?? DBNull.Value);
                if (p.HasType) np.DbType = p.DbType;
                command.Parameters.Add(np);
            }
            return command;
        }

        public new OracleDataReader ExecuteReader() { return (OracleDataReader)ExecuteDbDataReader(CommandBehavior.Default); }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return new OracleDataReader(ToNpgsql().ExecuteReader(behavior));
        }

        public override int ExecuteNonQuery()
        {
            using (NpgsqlDataReader reader = ToNpgsql().ExecuteReader())
            {
                if (CommandType == CommandType.StoredProcedure && reader.Read())
                {
                    // InputOutput parameters keep the value they were sent with, because only
                    // non-input, non-cursor parameters are read back, whereas OracleClient writes
                    // the returned value back into every output-direction parameter.
                    foreach (OracleParameter p in parameters.Items.Where(p => !IsInput(p) && !p.IsCursor))
                    {
                        p.Value = reader[p.ParameterName];
                    }
                }
                while (reader.Read()) { }
                return reader.RecordsAffected;
            }
        }

        public override object ExecuteScalar()
        {
            using (NpgsqlDataReader reader = ToNpgsql().ExecuteReader())
            {
                return reader.Read() ? reader.GetValue(0) : null;
            }
        }
    }
}
