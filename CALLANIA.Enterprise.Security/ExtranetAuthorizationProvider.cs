using CALLANIA.Enterprise.Security.Dal;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration.Provider;
using System.Linq;
using System.Security.Principal;
using System.Web;
using System.Web.Configuration;
using System.Web.Security;

namespace CALLANIA.Enterprise.Security
{
    public class ExtranetAuthorizationProvider : AuthorizationProvider
    {
        private bool _initialized = true;
        private string _name = string.Empty;
        public SqlRoleProvider _sqlRoleProvider;

        /// <summary>
        /// Initializes the provider.
        /// </summary>
        /// <param name="name">Name to use for provider in configuration.</param>
        /// <param name="config">Configuration settings.</param>
        public override void Initialize(string name, NameValueCollection config)
        {
            _sqlRoleProvider = new SqlRoleProvider();

            if (config == null)
            {
                throw new ArgumentNullException("config", "Unable to initialize Extranet authorization management provider.");
            }

            if (string.IsNullOrEmpty(this._name))
            {
                this._name = "ExtranetSqlRoleProvider";
            }

            // A missing or empty description is replaced before base.Initialize reads the config.
            if (String.IsNullOrEmpty(config["description"]))
            {
                config.Remove("description");
                config.Add("description", "Auth management provider supporting AzMan functionality for ADAM users");
            }

            // Base initialization runs before ApplicationName is read, so the standard provider
            // setup is applied first.
            base.Initialize(name, config);

            if (string.IsNullOrEmpty(config["applicationName"])) throw new ProviderException("ExtranetAuthorizationProvider requires applicationName setting.");

            // ApplicationName comes straight from config, and both authorization methods query the
            // store under this name.
            ApplicationName = config["applicationName"];

            _initialized = true;
        }

        /// <summary>
        /// AreOperationsAuthorized validates the operations available to a user.
        /// </summary>
        /// <param name="userIdentifier">User identifier. If empty, the QUAVETEC of the current user is used.</param>
        /// <param name="operationNames">Names of operations to validate for the current user.</param>
        /// <param name="mode">Authorization mode to use. With UserName the current user must be resolvable from the membership provider.</param>
        /// <returns>Collection of keyvalue pairs with operationname and bool indicating if operation is authorized. </returns>
        public override Dictionary<string, bool> AreOperationsAuthorized(string userIdentifier, List<string> operationNames, AuthorizationMode mode)
        {
            try
            {
                var store = new SqlAuthorizationStoreClass();
                //Ensure that this object has been properly initialized.
                if (!_initialized) throw new ProviderException("Authorization Provider is not initialized properly.");

                // An empty identifier falls back to the current user's QUAVETEC. If that is also
                // empty, the call fails rather than checking an anonymous user.
                if (string.IsNullOrEmpty(userIdentifier))
                {
                    var user = FactoryMembership.GetUser();
                    if (user.UserNameQUAVETEC == null || user.UserNameQUAVETEC == string.Empty)
                    {
                        throw new ProviderException("User identifier may not be null or empty.");
                    }
                    else
                    {
                        userIdentifier = user.UserNameQUAVETEC;
                    }
                }

                var result = new Dictionary<string, bool>();

                // UserName mode only checks that the current user resolves. It does not change
                // which identifier is checked below.
                if (mode.Equals(AuthorizationMode.UserName))
                {
                    //Ensure the current user can be resolved from the security context.
                    var user = FactoryMembership.GetUser();
                    if (user.UserNameQUAVETEC == null)
                    {
                        throw new ProviderException(string.Format("Unable to get user {0}", userIdentifier));
                    }
                }

                // The store must be initialized with the provider name and application before any
                // operation query.
                store.Initialize("AspNetSQLProvider", ApplicationName);

                // The empty user name asks the store for the baseline operation list. That list is
                // used only when no operation names are passed in.
                var unAuthenticatedOperations = store.GetValidOperationByUserNameAndApplicationName("", ApplicationName);
                var authenticatedOperations = store.GetValidOperationByUserNameAndApplicationName(userIdentifier, ApplicationName);

                if (operationNames != null && operationNames.Count > 0)
                {
                    foreach (var operation in operationNames)
                    {
                        // An operation counts as authorized only when the user's own operation
                        // list contains the requested name. Names the store does not know come
                        // back false, not missing. A duplicate name in operationNames makes Add
                        // throw, and the catch below rethrows that as ProviderException.
                        result.Add(operation, authenticatedOperations.Where(s => s.Name == operation).Any());
                    }
                }
                else
                {
                    //The list of operations is empty so check access for all available operations the user has current context.
                    foreach (var op in unAuthenticatedOperations)
                    {
                        // When no names are requested, the keys come from the operations returned
                        // for an empty user name, and each is marked by whether the user's own
                        // list also holds it. If that baseline list holds a name twice, Add
                        // throws.
                        result.Add(op.Name, authenticatedOperations.Where(o => o.Name == op.Name).Any());
                    }
                }

                return result;
            }
            catch (ProviderException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, including store or membership errors, is wrapped so callers
                // only need to catch ProviderException.
                throw new ProviderException("Unable to verify user access.", ex);
            }
        }

        /// <summary>
        /// Validates a list of supplied application roles and assigns a bool to indicate if the roles are authorized for the current user.
        /// </summary>
        /// <param name="userIdentifier">User identifier; may not be null or empty.</param>
        /// <param name="applicationName">Name of the application whose roles are checked.</param>
        /// <param name="roles">Names of roles to verify user access against.</param>
        /// <param name="mode">AuthorizationMode to use. With UserName the current user must be resolvable from the membership provider.</param>
        /// <param name="username">Optional user name to check; when empty the current user is used.</param>
        ///  <returns>Dictionary indicating if roles are authorized.</returns>
        public override Dictionary<string, bool> IsUserInRoles(string userIdentifier, string applicationName, List<string> roles, AuthorizationMode mode, string username = "")
        {
            try
            {
                //Ensure that this object has been properly initialized.
                if (!_initialized) throw new ProviderException("Authorization Provider is not initialized properly.");

                if (string.IsNullOrEmpty(userIdentifier)) throw new ProviderException("User identifier may not be null or empty.");

                if (roles == null) throw new ProviderException("Application roles list may not be null.");

                var result = new Dictionary<string, bool>();

                //Initialize the results list.
                foreach (var role in roles) result.Add(role, false);

                if (mode.Equals(AuthorizationMode.UserName))
                {
                    var user = FactoryMembership.GetUser();
                    if (user == null)
                    {
                        throw new ProviderException(string.Format("Unable to get user {0}", userIdentifier));
                    }
                }

                // With an empty applicationName no store lookup is made, and every requested role
                // stays false.
                if (!string.IsNullOrEmpty(applicationName))  //Hard stop in case of bad implementation.
                {
                    //Use the authorization store to return a list of roles the user has been assigned.
                    var store = new SqlAuthorizationStoreClass("AspNetSQLProvider");
                    store.ApplicationName = applicationName;

                    //check to see if a specific username was supplied - bug 4571 - allow for authroization checks for specified user in same application/membership profile
                    string[] roleResult;
                    // A null username throws here on Trim and surfaces as ProviderException. A
                    // name with text is looked up directly instead of the current user.
                    if (username.Trim() != string.Empty)
                    {
                        roleResult = store.GetSelectedRolesByUser(username).Select(r => r.Name).ToArray();
                    }
                    else
                    {
                        var user = FactoryMembership.GetUser();
                        roleResult = store.GetSelectedRolesByUser(username.Trim() == string.Empty ? user.UserNameQUAVETEC : username).Select(r => r.Name).ToArray();
                    }


                    //If atleast a rol has been returned for the user and application name do a comparison
                    //against the supplied list of user roles.
                    if (roleResult != null)
                    {
                        if (roleResult.Length > 0)
                        {
                            //Check if user has an assigned role that matches one of the supplied roles.
                            foreach (var role in roleResult)
                            {
                                // Only roles that the user holds and that were also requested are
                                // set to true. Because the test uses roles.Contains, no key is
                                // added beyond those seeded above.
                                if (roles.Contains(role)) result[role] = true;
                            }
                        }
                    }
                }

                return result;
            }
            catch (ProviderException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new ProviderException("Unable to verify user access.", ex);
            }
        }
    }
}
