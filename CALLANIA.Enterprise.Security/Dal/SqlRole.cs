namespace CALLANIA.Enterprise.Security.Dal
{
    /// <summary>
    /// A role of an application in the SQL authorization store.
    /// </summary>
    public class SqlRole : ISqlRole
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        /// <summary>
        /// The name of the application the role belongs to.
        /// </summary>
        public string ApplicationData { get; set; } = string.Empty;
        public string RoleId { get; set; } = string.Empty;
    }
}
