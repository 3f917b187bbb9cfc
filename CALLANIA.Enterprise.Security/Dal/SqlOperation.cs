namespace CALLANIA.Enterprise.Security.Dal
{
    /// <summary>
    /// An operation of an application in the SQL authorization store.
    /// </summary>
    public class SqlOperation
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public int OperationId { get; set; }
        public int OperationIdentifer { get; set; }
    }
}
