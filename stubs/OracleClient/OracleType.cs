// Stand-in for System.Data.OracleClient.OracleType: the Oracle types the complaints DAL names.
namespace System.Data.OracleClient
{
    public enum OracleType
    {
        Cursor = 5,
        Int32 = 28,
    }
}
