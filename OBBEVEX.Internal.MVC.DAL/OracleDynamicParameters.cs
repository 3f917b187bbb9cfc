using Dapper;
using System.Collections.Generic;
using System.Data;
using System.Data.OracleClient;

namespace OBBEVEX.Internal.MVC.DAL
{
    /// <summary>
    /// Dapper parameters typed as Oracle types (such as a ref cursor output), which Dapper's own
    /// DynamicParameters cannot express. Each one becomes an OracleParameter on the command.
    /// </summary>
    public class OracleDynamicParameters : SqlMapper.IDynamicParameters
    {
        private readonly List<OracleParameter> oracleParameters = new List<OracleParameter>();

        public void Add(string name, object value, OracleType oracleType, ParameterDirection direction)
        {
            OracleParameter parameter = new OracleParameter();
            parameter.ParameterName = name;
            parameter.OracleType = oracleType;
            parameter.Direction = direction;
            parameter.Value = value;
            oracleParameters.Add(parameter);
        }

        public void AddParameters(IDbCommand command, SqlMapper.Identity identity)
        {
            foreach (OracleParameter parameter in oracleParameters)
            {
                command.Parameters.Add(parameter);
            }
        }
    }
}
