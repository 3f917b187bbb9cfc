using System.Collections.Generic;

namespace CALLANIA.Enterprise.Security
{
    /// <summary>
    /// Represents application authorization task.
    /// </summary>
    public class AuthorizationTask
    {
        /// <summary>
        /// Gets or sets the name of the task.
        /// </summary>
        /// <value>
        /// The name of the task.
        /// </value>
        public string Name { get; set; }
        /// <summary>
        /// Gets or sets the description of the task.
        /// </summary>
        /// <value>
        /// The description of the task.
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
    }
}
