/*
 * Stores per-user name/value attributes as XML text, and provides an ASP.NET role provider that
 * handles role checks and role membership changes through SqlAuthorizationStoreClass rather than
 * through the base SqlRoleProvider tables. Initialize must succeed before most provider members
 * will run, because they check the _initialized flag it sets last. Each operation builds a fresh
 * store object from the "AspNetSQLProvider" connection name, so no store state is shared between
 * calls. Failures are mostly rethrown as ProviderException with the original exception kept as the
 * inner exception.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Configuration.Provider;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Web;
using System.Web.Configuration;
using System.Web.Security;
using System.Linq;
using System.IO;
using System.Xml.Serialization;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Security.Principal;
using CALLANIA.Enterprise.Security.Dal;

namespace CALLANIA.Enterprise.Security
{
    /// <summary>
    /// Name and Value are written as the XML attributes "name" and "val", so each entry is a single
    /// attribute-only element.
    /// </summary>
    [XmlRootAttribute(ElementName = "att", IsNullable = false)]
    public class UserAttribute
    {
        [XmlAttribute("name")]
        public string Name { get; set; }
        [XmlAttribute("val")]
        public string Value { get; set; }
    }

    /// <summary>
    /// A list of UserAttribute entries that converts to and from a single XML string, for keeping a
    /// variable set of attributes in one text value.
    /// </summary>
    public class UserAttributes : List<UserAttribute>
    {
        /// <summary>
        /// Deserializes a UserAttributes object from an XML string.
        /// </summary>
        /// <param name="xml">Xml string to deserialize.</param>
        /// <returns>A populated UserAttributes object.</returns>
        public static UserAttributes Deserialize(string xml)
        {
            // Any failure, such as malformed XML or a root element of the wrong shape, is
            // swallowed, so callers must treat a null result as "could not parse".
            try
            {
                var xmlSerializer = new XmlSerializer(typeof(UserAttributes));
                // The input string is encoded as UTF-8 and read back from memory, so the XML
                // declaration and the bytes agree on encoding.
                var stream = new MemoryStream(new System.Text.UTF8Encoding().GetBytes(xml));
                var xmlW = new XmlTextWriter(stream, Encoding.UTF8);
                return (UserAttributes)xmlSerializer.Deserialize(stream);
            }
            catch (Exception)
            {

                return null;
            }
            

        }

        /// <summary>
        /// Serializes a UserAttributes object to an XML string
        /// </summary>
        /// <param name="data">The UserAtributes object to serialize.</param>
        /// <returns>An XML string representing the UserAttributes object.</returns>
        public static string Serialize(UserAttributes data)
        {
            // On any serialization error the method returns string.Empty instead of throwing, so
            // an empty result cannot be told apart from a failure.
            try
            {
                var stream = new MemoryStream();
                var xmlSerializer = new XmlSerializer(typeof(UserAttributes));
                var xmlWriter = new XmlTextWriter(stream, Encoding.UTF8);
                xmlSerializer.Serialize(xmlWriter, data);
                // BaseStream is the same MemoryStream passed to the writer, and ToArray copies
                // every byte written, whatever the stream's position.
                stream = (MemoryStream)xmlWriter.BaseStream;
                return new System.Text.UTF8Encoding().GetString(stream.ToArray());
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }

    [AspNetHostingPermission(SecurityAction.LinkDemand, Level = AspNetHostingPermissionLevel.Minimal)]
    [AspNetHostingPermission(SecurityAction.InheritanceDemand, Level = AspNetHostingPermissionLevel.Minimal)]
    public class ExtranetRoleProvider : SqlRoleProvider
    {
        /// <summary>
        /// Read from the "applicationName" setting in Initialize and used by DeleteRole,
        /// GetUsersInRole, GetAllRoles and GetSqlApplication to pick the store application.
        /// </summary>
        private string _applicationName;
        private string _connectionString;
        /// <summary>
        /// Set only at the very end of Initialize, so a missing connection string leaves the
        /// provider unusable.
        /// </summary>
        private bool _initialized;
        private string _name;
        /// <summary>
        /// Keeps its previous value unless the configuration supplies a non-empty "scopeName".
        /// </summary>
        private string _scopeName;

        public string ApplicationName
        {
            get { return _applicationName; }
            set { _applicationName = value; }
        }

        public string ScopeName
        {
            get { return _scopeName; }
            set { _scopeName = value; }
        }

        public override void Initialize(string name, NameValueCollection config)
        {
            // A null configuration is rejected before anything is changed, so a failed call leaves
            // the provider uninitialized.
            if (config == null)
            {
                throw new ArgumentNullException("config", "Unable to initialize Extranet Role provider.");
            }

            if (string.IsNullOrEmpty(_name))
            {
                _name = "ExtranetRoleProvider";
            }

            // A missing or empty description is replaced by a default text; Remove first so that
            // Add does not leave two values under the same key.
            if (string.IsNullOrEmpty(config["description"]))
            {
                config.Remove("description");
                config.Add("description", "Role Provider supporting assignment of roles to ADAM users");
            }
            // Read before the base call so the value is taken from the collection as it was passed
            // in.
            _applicationName = config["applicationName"];
            base.Initialize(name, config);
            if (!string.IsNullOrEmpty(config["scopeName"])) _scopeName = config["scopeName"];
            // The connection comes from the connectionStrings entry named "AspNetSQLProvider", not
            // from a provider attribute; if it is absent or blank, initialization throws.
            var connectionStringSettings = ConfigurationManager.ConnectionStrings["AspNetSQLProvider"];
            if (connectionStringSettings != null && !string.IsNullOrEmpty(connectionStringSettings.ConnectionString))
                _connectionString = connectionStringSettings.ConnectionString;

            else
                throw new ProviderException("ExtranetRoleProviderrrr connection string cannot be blank.-----" + config["connectionString"]);
            _initialized = true;
        }

        public override bool IsUserInRole(string userName, string roleName)
        {
            try
            {
                // These checks sit inside the try block, so a bad argument or a missing Initialize
                // reaches the caller as a ProviderException that wraps the original exception.
                if (!_initialized) throw new ProviderException("Extranet Role Provider is not initialized properly.");
                if (string.IsNullOrEmpty(roleName)) throw new ArgumentException("Role name is null or an empty string.", roleName);
                if (roleName.IndexOf(',') > -1) throw new ArgumentException("Role name contains a comma(s).", roleName);
                if (string.IsNullOrEmpty(userName)) throw new ArgumentException("User name is null or an empty string.", roleName);
                if (userName.IndexOf(',') > -1) throw new ArgumentException("User name contains a comma(s).", roleName);

                SqlAuthorizationStoreClass storeClass = new SqlAuthorizationStoreClass("AspNetSQLProvider");

                // The application is taken from the static Roles.ApplicationName, that is, from
                // the configured default role provider, rather than from this instance's
                // ApplicationName.
                storeClass.ApplicationName = Roles.ApplicationName;

                // Role names are matched with ==, so the test is case-sensitive: a user holding
                // "Admins" is not in role "admins".
                return storeClass.GetSelectedRolesByUser(userName).Where(r => r.Name == roleName).Any();
            }
            catch (Exception ex)
            {
                throw new ProviderException("Unable to get Users in Role", ex);
            }
        }

        public string[] GetSqlRolesForUser(string applicationName, string userName)
        {
            // The user must exist in the membership store; this check is outside the try block, so
            // an unknown user throws a ProviderException that is not wrapped.
            ExtranetMembershipUser user = FactoryMembership.GetUser(userName);
            if (user == null)
                throw new ProviderException(String.Format("User {0} does not exist.", userName));

            List<string> userRoles = new List<string>();

            try
            {
                SqlAuthorizationStoreClass storeClass = new SqlAuthorizationStoreClass("AspNetSQLProvider");
                storeClass.ApplicationName = applicationName;
                var roles = storeClass.GetSelectedRolesByUser(userName).Select(r => r.Name).ToArray();

                // When the user has no roles, the loop is skipped and an empty array is returned,
                // not null.
                if ((roles != null) && (roles.Length > 0))
                {
                    foreach (string role in roles)
                        userRoles.Add(role);
                }

                return userRoles.ToArray();
            }
            catch (Exception ex)
            {
                throw new ProviderException("Unable to get user roles.", ex);
            }
        }

        /// <summary>
        /// The comma check dereferences roleName, so it must be non-null; RoleExists then rejects
        /// an empty name before anything is written.
        /// </summary>
        public override void CreateRole(string roleName)
        {
            if (!_initialized)
                throw new ProviderException("Extranet Role Provider is not initialized properly.");
            if (roleName.IndexOf(',') > -1)
                throw new ArgumentException("Role names cannot contain commas.", "roleName");
            if (RoleExists(roleName))
                throw new ProviderException("Role name already exists.");
            try
            {
                // GetSqlApplication returns null when no store application matches
                // _applicationName; the CreateRole call that follows then fails, and the failure
                // is wrapped below.
                ISqlApplication application = GetSqlApplication();
                application.CreateRole(roleName, null);
            }
            catch (Exception ex)
            {
                throw new ProviderException("Unable to create role.", ex);
            }
        }

        public override bool DeleteRole(string roleName, bool throwOnPopulatedRole)
        {
            if (!_initialized)
                throw new ProviderException("Extranet Role Provider is not initialized properly.");

            if (string.IsNullOrEmpty(roleName)) throw new ArgumentException("Role name is null or an empty string.", roleName);
            if (roleName.IndexOf(',') > -1) throw new ArgumentException("Role name contains a comma(s).", roleName);
            
            // With throwOnPopulatedRole set, the role is first checked for members; if that lookup
            // fails, the method returns false without deleting anything.
            if (throwOnPopulatedRole)
            {
                string[] users;
                try
                {
                    users = GetUsersInRole(roleName);
                }
                catch
                {
                    return false;
                }
                // A role that still has members stops the delete with an exception, so a populated
                // role is never removed in this mode.
                if (users.Length > 0)
                    throw new ProviderException(string.Format("Role {0} is not empty", roleName));
            }

            try
            {
                SqlAuthorizationStoreClass storeClass = new SqlAuthorizationStoreClass("AspNetSQLProvider");
                storeClass.DeleteRole(ApplicationName, roleName);
            }
            catch (Exception ex)
            {
                throw new ProviderException("Unable to delete role", ex);
            }
            // Reaching this point means the store call finished without error; false is returned
            // only on the lookup failure above.
            return true;
        }

        public override bool RoleExists(string roleName)
        {
            if (!_initialized)
                throw new ProviderException("Extranet Role Provider is not initialized properly.");

            if (string.IsNullOrEmpty(roleName)) throw new ArgumentException("Role name is null or an empty string.", roleName);
            if (roleName.IndexOf(',') > -1) throw new ArgumentException("Role name contains a comma(s).", roleName);

            try
            {
                SqlAuthorizationStoreClass storeClass = new SqlAuthorizationStoreClass("AspNetSQLProvider");

                // Searches every role the store returns from GetAllRoles, without setting an
                // application name first, and matches names case-sensitively.
                return storeClass.GetAllRoles().Where(r => r.Name == roleName).Any();
            }
            catch (Exception ex)
            {
                throw new ProviderException("Unable to verify whether the role exists.", ex);
            }
        }

        public override void AddUsersToRoles(string[] userNames, string[] roleNames)
        {
            if (!_initialized)
                throw new ProviderException("Extranet Role Provider is not initialized properly.");

            // Keyed by user name, so a name that appears twice in userNames makes Add throw an
            // ArgumentException, outside the try block and before any role is changed.
            Dictionary<string, MembershipUser> users = new Dictionary<string, MembershipUser>();
            foreach (string userName in userNames)
            {
                // Each user is checked and loaded before any write, so an empty, comma-containing
                // or unknown name aborts the call with no changes made.
                if (string.IsNullOrEmpty(userName)) throw new ArgumentException("User name is null or an empty string.", userName);
                // Role names are not checked in this method.
                if (userName.IndexOf(',') > -1) throw new ArgumentException("User name contains a comma(s).");
                ExtranetMembershipUser membershipUser = FactoryMembership.GetUser(userName);
                if (membershipUser == null)
                    throw new ProviderException(string.Format("User {0} does not exist.", userName));

                users.Add(userName, membershipUser);
            }

            try
            {
                SqlAuthorizationStoreClass storeClass = new SqlAuthorizationStoreClass("AspNetSQLProvider");
                
                // Every role is paired with every user: two roles and three users give six
                // AddUserToRole calls. Calls that finished before a failure are not undone here.
                foreach (string roleName in roleNames)
                {
                    foreach(string userName in users.Keys)
                    {
                        // The application name comes from Roles.Provider, the configured default
                        // role provider, not from this instance's ApplicationName.
                        storeClass.AddUserToRole(Roles.Provider.ApplicationName, userName, roleName);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ProviderException("Unable to add users to roles", ex);
            }
        }

        public override void RemoveUsersFromRoles(string[] userNames, string[] roleNames)
        {
            if (!_initialized)
                throw new ProviderException("Extranet Role Provider is not initialized properly.");
            // All role names are checked, and each must already exist, before any removal, so one
            // bad role stops the whole call without changes. User names are not checked.
            foreach (string roleName in roleNames)
            {
                if (string.IsNullOrEmpty(roleName)) throw new ArgumentException("Role name is null or an empty string.", roleName);
                if (roleName.IndexOf(',') > -1) throw new ArgumentException("Role name contains a comma(s).", roleName);

                if (!RoleExists(roleName))
                    throw new ProviderException(string.Format("Role {0} does not exist.", roleName));
            }
            try
            {
                SqlAuthorizationStoreClass storeClass = new SqlAuthorizationStoreClass("AspNetSQLProvider");
                ISqlApplication application = GetSqlApplication();
                foreach (string roleName in roleNames)
                {
                    // Each user is removed from each role in turn, using the default provider's
                    // application name, as in AddUsersToRoles.
                    foreach(string userName in userNames)
                    {
                        storeClass.RemoveUserFromRole(Roles.Provider.ApplicationName, userName, roleName);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ProviderException("Unable to remove Users from Roles", ex);
            }
        }

        public override string[] GetUsersInRole(string roleName)
        {

            try
            {
                // The argument checks are inside the try block, so invalid input also reaches the
                // caller as a ProviderException.
                if (!_initialized)
                    throw new ProviderException("Extranet Role Provider is not initialized properly.");

                if (string.IsNullOrEmpty(roleName)) throw new ArgumentException("Role name is null or an empty string.", roleName);
                if (roleName.IndexOf(',') > -1) throw new ArgumentException("Role name contains a comma(s).", roleName);

                // DeleteRole depends on this result when throwOnPopulatedRole is true.
                List<string> users = new SqlAuthorizationStoreClass("AspNetSQLProvider").GetUsersForRole(ApplicationName, roleName);
                return users.ToArray();
            }
            catch (Exception ex)
            {
                throw new ProviderException("Unable to get Users in Role", ex);
            }
        }

        public override string[] GetAllRoles()
        {
            // The store is scoped to this instance's ApplicationName, so only that application's
            // roles are listed.
            if (!_initialized)
                throw new ProviderException("Extranet Role Provider is not initialized properly.");
            List<string> names = new List<string>();
            try
            {
                SqlAuthorizationStoreClass storeClass = new SqlAuthorizationStoreClass("AspNetSQLProvider");
                storeClass.ApplicationName = ApplicationName;
                names.AddRange(storeClass.GetAllRolesForApplication().Select(r => r.Name));
                return names.ToArray();
            }
            catch (Exception ex)
            {
                throw new ProviderException("Unable to get all roles.", ex);
            }
        }

        /// <summary>
        /// Matches the store application by exact name; returns null when none matches.
        /// </summary>
        private ISqlApplication GetSqlApplication()
        {
            SqlAuthorizationStoreClass storeClass = new SqlAuthorizationStoreClass("AspNetSQLProvider");
            return storeClass.Applications.Where(a => a.Name == _applicationName).FirstOrDefault();
        }

        /// <summary>
        /// Compares two strings ordinally, ignoring case, and treats null and empty as equal:
        /// ("Admin", "ADMIN") gives true, (null, "") gives true, ("a", null) gives false.
        /// </summary>
        private static bool equalsIgnoreCase(string s1, string s2)
        {
            if (string.IsNullOrEmpty(s1) && string.IsNullOrEmpty(s2))
            {
                return true;
            }

            if (string.IsNullOrEmpty(s1) || string.IsNullOrEmpty(s2))
            {
                return false;
            }

            // Strings of different lengths are rejected early, so the comparison that follows
            // covers both strings in full.
            if (s2.Length != s1.Length)
            {
                return false;
            }

            return (0 == string.Compare(s1, 0, s2, 0, s2.Length, StringComparison.OrdinalIgnoreCase));
        }
    }
}
