// Stand-in for System.Data.OracleClient.OracleParameter: a parameter with an Oracle type, handed to
// Npgsql by OracleCommand.
using System.Data.Common;

namespace System.Data.OracleClient
{
    public sealed class OracleParameter : DbParameter
    {
        internal DbType? dbType;

        public OracleType? OracleType { get; set; }
        public override DbType DbType
        {
            // Unless DbType was set, only OracleType.Int32 maps to a DbType here; every other type
            // reads as Object, unlike the real class.
            get { return dbType ?? (OracleType == System.Data.OracleClient.OracleType.Int32 ? DbType.Int32 : DbType.Object); }
            set { dbType = value; }
        }
        public override void ResetDbType() { dbType = null; }
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; }
        public override int Size { get; set; }
        public override string SourceColumn { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override object Value { get; set; }

        internal bool IsCursor { get { return OracleType == System.Data.OracleClient.OracleType.Cursor; } }
        internal bool HasType { get { return dbType != null || OracleType == System.Data.OracleClient.OracleType.Int32; } }
    }
}
