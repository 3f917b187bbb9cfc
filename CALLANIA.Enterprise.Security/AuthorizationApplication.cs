using System.Collections.Generic;

namespace CALLANIA.Enterprise.Security
{
    /// <summary>
    /// Represents authorization application.
    /// </summary>
    public class AuthorizationApplication
    {
        /// <summary>
        /// Gets or sets the name of the application.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Gets or sets the description of the application.
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// Gets or sets the version of the application.
        /// </summary>
        public string Version { get; set; }
        /// <summary>
        /// Gets or sets the application properties.
        /// </summary>
        public Dictionary<string, string> Properties { get; set; }
    }
}
