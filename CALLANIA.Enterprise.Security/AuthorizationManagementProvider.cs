/*
 * Declares the abstract contract for an authorization store as a ProviderBase. It covers checks,
 * listings and create, update and delete calls for applications, and within an application for
 * scopes, operations, tasks and roles, plus the mapping between users and roles. The class has no
 * logic of its own: a derived provider supplies each abstract member, and
 * AuthorizationManagementProviderCollection accepts only this type.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Provider;

namespace CALLANIA.Enterprise.Security
{
    /// <summary>
    /// Represents an authorization management provider base.
    /// </summary>
    public abstract class AuthorizationManagementProvider : ProviderBase
    {
        /// <summary>
        /// Most calls below take the application name first, and they identify an operation, task
        /// or role by its name together with that application name.
        /// </summary>
        public abstract bool ApplicationExists(string applicationName);
        public abstract List<AuthorizationApplication> ListApplications();
        public abstract AuthorizationApplication GetApplication(string applicationName);
        public abstract bool CreateApplication(string applicationName, string applicationDescription, string applicationVersion, Dictionary<string, string> properties);
        public abstract bool UpdateApplication(string applicationName, string applicationDescription, string applicationVersion, Dictionary<string, string> properties);
        public abstract bool DeleteApplication(string applicationName);
        public abstract bool CreateScope(string applicationName, string scopeName);
        public abstract bool DeleteScope(string applicationName, string scopeName);
        public abstract List<string> ListApplicationScopes();
        /// <summary>
        /// An operation has both a name and an integer identifier; this check takes both, while the
        /// next two test each value alone.
        /// </summary>
        public abstract bool OperationExists(string applicationName, string operationName, int operationIdentifier);
        public abstract bool OperationNameExists(string applicationName, string operationName);
        public abstract bool OperationIdentifierExists(string applicationName, int operationIdentifier);
        public abstract List<AuthorizationOperation> ListApplicationOperations(string applicationName);
        public abstract bool CreateOperation(string applicationName, string operationName, string operationDescription, int operationIdentifier);
        public abstract bool UpdateOperation(string applicationName, string operationName, string operationDescription, int operationIdentifier);
        public abstract bool DeleteOperation(string applicationName, string operationName);
        public abstract AuthorizationOperation GetOperation(string applicationName, string operationName);
        public abstract bool TaskExists(string applicationName, string taskName);
        /// <summary>
        /// Every member here that returns tasks or roles takes the getChildren flag; it is passed
        /// through to the derived provider.
        /// </summary>
        public abstract List<AuthorizationTask> ListApplicationTasks(string applicationName, bool getChildren);
        /// <summary>
        /// A task is defined by lists of other task names and operation names, matching TaskNames
        /// and OperationNames on AuthorizationTask.
        /// </summary>
        public abstract bool CreateTask(string applicationName, string taskName, string taskDescription, List<string> taskNames, List<string> operationNames);
        public abstract bool UpdateTask(string applicationName, string taskName, string taskDescription, List<string> taskNames, List<string> operationNames);
        public abstract bool DeleteTask(string applicationName, string taskName);
        public abstract AuthorizationTask GetTask(string applicationName, string taskName, bool getChildren);
        public abstract bool RoleExists(string applicationName, string roleName);
        public abstract List<AuthorizationRole> ListApplicationRoles(string applicationName, bool getChildren);
        /// <summary>
        /// A role also takes a list of role names, matching RoleNames on AuthorizationRole, so
        /// roles can nest roles while tasks nest only tasks and operations.
        /// </summary>
        public abstract bool CreateRole(string applicationName, string roleName, string roleDescription, List<string> roleNames, List<string> taskNames, List<string> operationNames);
        public abstract bool UpdateRole(string applicationName, string roleName, string roleDescription, List<string> roleNames, List<string> taskNames, List<string> operationNames);
        public abstract bool DeleteRole(string applicationName, string roleName);
        public abstract AuthorizationRole GetRole(string applicationName, string roleName, bool getChildren);
        /// <summary>
        /// This call and the next three take the user or role name before the application name;
        /// both are strings, so swapped arguments still compile.
        /// </summary>
        public abstract List<AuthorizationRole> ListUserApplicationRoles(string userName, string applicationName, bool getChildren);
        public abstract List<ExtranetMembershipUser> ListApplicationRoleUsers(string roleName, string applicationName);
        /// <summary>
        /// These two set the same user-to-role mapping from opposite sides: by one user with role
        /// names, or by one role with user names.
        /// </summary>
        public abstract bool SetUserApplicationRoles(string userName, string applicationName, List<string> roleNames);
        public abstract bool SetApplicationRoleUsers(string roleName, string applicationName, List<string> userNames);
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
        /// Like ConnectionString, this is a plain string with no checks, and nothing in this class
        /// reads it.
        /// </summary>
        public string ConnectionSqlSettings
        {
            get;
            set;
        }
    }
}
