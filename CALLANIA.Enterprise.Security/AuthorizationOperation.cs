namespace CALLANIA.Enterprise.Security
{
    /// <summary>
    /// Represents application authorization operation.
    /// </summary>
    public class AuthorizationOperation
    {
        /// <summary>
        /// Gets or sets the name of the operation.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Gets or sets the description of the operation.
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// Gets or sets the operation identifier.
        /// </summary>
        public int Identifier { get; set; }
        /// <summary>
        /// Gets or sets the name of the application.
        /// </summary>
        public string ApplicationName { get; set; }
    }
}
