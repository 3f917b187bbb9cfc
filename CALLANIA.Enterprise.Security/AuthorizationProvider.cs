using System;
using System.Collections.Generic;
using System.Configuration.Provider;

namespace CALLANIA.Enterprise.Security
{
    /// <summary>
    /// Represents an authorization provider base.
    /// </summary>
    public abstract class AuthorizationProvider : ProviderBase
    {
        /// <summary>
        /// Returns one entry per requested operation name, keyed by that name; mode decides how the
        /// individual results are combined or checked.
        /// </summary>
        public abstract Dictionary<string, Boolean> AreOperationsAuthorized(string userIdentifier, List<string> operationNames, AuthorizationMode mode);
        /// <summary>
        /// The optional username defaults to empty, so implementations must treat an empty value as
        /// not supplied and rely on userIdentifier.
        /// </summary>
        public abstract Dictionary<string, Boolean> IsUserInRoles(string userIdentifier, string applicationName, List<string> roles, AuthorizationMode mode, string username = "");
        /// <summary>
        /// Gets or sets the connection string.
        /// </summary>
        /// <value>
        /// The <see cref="System.String"/>.
        /// </value>
        public string ConnectionString
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the name of the authorization application.
        /// </summary>
        /// <value>
        /// The <see cref="System.String"/>.
        /// </value>
        public string ApplicationName
        {
            get;
            set;
        }
    }
}
