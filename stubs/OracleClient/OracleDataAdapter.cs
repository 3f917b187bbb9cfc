// Stand-in for System.Data.OracleClient.OracleDataAdapter: the DAL only creates one.
using System.Data.Common;

namespace System.Data.OracleClient
{
    public sealed class OracleDataAdapter : DbDataAdapter
    {
    }
}
