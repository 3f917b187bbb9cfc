// Stand-in for DataAccessHandler.DBManager (outside code, not available here): calls each stored
// procedure as the PostgreSQL function of the same name over Npgsql, on the server that the named
// connection string points at.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.Linq;
using Npgsql;

namespace DataAccessHandler
{
    public class DBManager : IDisposable
    {
        private static IDbConnection currentConnection = new NpgsqlConnection();
        private readonly string connectionString;
        private NpgsqlConnection connection;

        public DBManager(string connectionStringName)
        {
            var setting = ConfigurationManager.ConnectionStrings[connectionStringName];
            if (setting == null)
                throw new ConfigurationErrorsException(string.Format("Connection string {0} is not configured.", connectionStringName));
            connectionString = setting.ConnectionString;
        }

        public static IDbConnection GetCurrentDatabaseConnection()
        {
            return currentConnection;
        }

        public IDbDataParameter CreateParameter(string name, object value, DbType dbType)
        {
            return CreateParameter(name, 0, value, dbType);
        }

        public IDbDataParameter CreateParameter(string name, int size, object value, DbType dbType)
        {
            var parameter = new NpgsqlParameter { ParameterName = name, DbType = dbType, Value = value ?? DBNull.Value };
            if (size > 0)
                parameter.Size = size;
            return parameter;
        }

        public DataTable GetDataTableNew(string commandText, CommandType commandType, IDbDataParameter[] parameters)
        {
            var table = new DataTable();
            using (var reader = BuildCommand(commandText, commandType, parameters).ExecuteReader())
            {
                table.Load(reader);
            }
            return table;
        }

        public IDataReader GetDataReader(string commandText, CommandType commandType, IDbDataParameter[] parameters)
        {
            return BuildCommand(commandText, commandType, parameters).ExecuteReader();
        }

        public int Insert(string commandText, CommandType commandType, IDbDataParameter[] parameters)
        {
            return Execute(commandText, commandType, parameters);
        }

        public int Update(string commandText, CommandType commandType, IDbDataParameter[] parameters)
        {
            return Execute(commandText, commandType, parameters);
        }

        public int Delete(string commandText, CommandType commandType, IDbDataParameter[] parameters)
        {
            return Execute(commandText, commandType, parameters);
        }

        public void CloseConnection(IDbConnection dbConnection)
        {
            if (dbConnection != null && dbConnection.State != ConnectionState.Closed)
                dbConnection.Close();
        }

        /// <summary>
        /// Closes the connection; the next call opens a new one, so an instance stays usable.
        /// </summary>
        public void Dispose()
        {
            if (connection != null)
            {
                connection.Dispose();
                connection = null;
            }
        }

        private int Execute(string commandText, CommandType commandType, IDbDataParameter[] parameters)
        {
            return BuildCommand(commandText, commandType, parameters).ExecuteNonQuery();
        }

        private NpgsqlCommand BuildCommand(string commandText, CommandType commandType, IDbDataParameter[] parameters)
        {
            if (connection == null)
                connection = new NpgsqlConnection(connectionString);
            if (connection.State != ConnectionState.Open)
                connection.Open();
            currentConnection = connection;
            var list = (parameters ?? new IDbDataParameter[0]).Cast<NpgsqlParameter>().ToList();
            var command = new NpgsqlCommand { Connection = connection };
            if (commandType == CommandType.StoredProcedure)
            {
                // "[Name]" is the function name; procedure parameters become named arguments.
                string name = commandText.Trim('[', ']');
                var inputs = list.Select(p => string.Format("{0} => @{0}", p.ParameterName.TrimStart('@')));
                command.CommandText = string.Format("SELECT * FROM {0}({1})", name, string.Join(", ", inputs));
            }
            else
            {
                command.CommandText = commandText;
            }
            foreach (var p in list)
            {
                p.ParameterName = p.ParameterName.TrimStart('@');
                // SqlClient converts a value to the parameter's DbType when it runs (a string sent as
                // Int16); Npgsql does not, so convert here.
                Type clrType = p.DbType == DbType.Int16 ? typeof(short) : p.DbType == DbType.Int32 ? typeof(int)
                    : p.DbType == DbType.Int64 ? typeof(long) : p.DbType == DbType.Boolean ? typeof(bool) : null;
                if (clrType != null && p.Value != null && p.Value != DBNull.Value && p.Value.GetType() != clrType)
                    p.Value = Convert.ChangeType(p.Value, clrType, CultureInfo.InvariantCulture);
                command.Parameters.Add(p);
            }
            return command;
        }
    }
}
