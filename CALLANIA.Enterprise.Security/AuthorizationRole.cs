using System.Collections.Generic;

namespace CALLANIA.Enterprise.Security
{
    /// <summary>
    /// Represents application authorization role.
    /// </summary>
    public class AuthorizationRole
    {
        /// <summary>
        /// Gets or sets the name of the role.
        /// </summary>
        /// <value>
        /// The name of the role.
        /// </value>
        public string Name { get; set; }
        /// <summary>
        /// Gets or sets the description of the role.
        /// </summary>
        /// <value>
        /// The description of the role.
        /// </value>
        public string Description { get; set; }
        /// <summary>
        /// Gets or sets the name of the application.
        /// </summary>
        /// <value>
        /// The name of the application.
        /// </value>
        public string ApplicationName { get; set; }
        /// <summary>
        /// Gets or sets the operation names.
        /// </summary>
        /// <value>
        /// The operation names.
        /// </value>
        public List<string> OperationNames { get; set; }
        /// <summary>
        /// Gets or sets the task names.
        /// </summary>
        /// <value>
        /// The task names.
        /// </value>
        public List<string> TaskNames { get; set; }
        /// <summary>
        /// Gets or sets the role names.
        /// </summary>
        /// <value>
        /// The role names.
        /// </value>
        public List<string> RoleNames { get; set; }
    }
}
