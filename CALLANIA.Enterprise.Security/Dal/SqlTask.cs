namespace CALLANIA.Enterprise.Security.Dal
{
    /// <summary>
    /// A task of an application in the SQL authorization store.
    /// </summary>
    public class SqlTask
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
    }
}
