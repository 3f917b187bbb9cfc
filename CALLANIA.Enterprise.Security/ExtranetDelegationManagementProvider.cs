/*
 * Stores delegation groups as directory group objects in Active Directory or ADAM and manages
 * their description, applicationNames and member attributes through System.DirectoryServices.
 * Initialize must run first. It validates the provider configuration and builds the shared
 * DirectoryInfo, which holds the connection string, credentials, protection level, container DNs
 * and search timeouts. It then sets the flag that every public operation checks. Each operation
 * binds to the creation container, finds the group by an escaped name filter, and reads or commits
 * attributes. GetUserDNs and the member-reading loops translate between user principal names and
 * distinguished names, and failures reach callers as ProviderException, mostly wrapping the
 * original exception.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using SearchScope = System.DirectoryServices.SearchScope;
using System.Configuration.Provider;
using System.Net;
using System.Configuration;
using System.Text;
using CALLANIA.Enterprise.Security.Enums;

namespace CALLANIA.Enterprise.Security
{
    /// <summary>
    /// An <see cref="DelegationManagementProvider"/> class that uses Active Directory or Active Directory Application Mode (ADAM)
    /// for retrieving and storing delegation information.
    /// </summary>
    public class ExtranetDelegationManagementProvider : DelegationManagementProvider
    {
        #region Constant ERR
        /// <summary>
        /// Compared with DirectoryServicesCOMException.ErrorCode in AddDelegationGroupMember to
        /// turn a failed commit into an "already a member" error. The unchecked cast is needed
        /// because the hex literal is an unsigned value above Int32.MaxValue.
        /// </summary>
        private const Int32 ERR_DS_ATTRIBUTE_OR_VALUE_EXISTS = unchecked((Int32)0x8007200D);
        /// <summary>
        /// Matched in RemoveDelegationGroupMember so that removing a DN the member attribute does
        /// not hold is reported as "not a member" rather than as the generic directory error.
        /// </summary>
        private const Int32 ERR_DS_NO_ATTRIBUTE_OR_VALUE = unchecked((Int32)0x8007200A);
        #endregion

        #region Private Fields

        /// <summary>
        /// Set only as the last step of Initialize, after every validation and the directory setup
        /// have passed. Each public operation throws ProviderException while it is false, so an
        /// instance whose Initialize threw stays unusable.
        /// </summary>
        private bool _initialized = false;
        private string _name = string.Empty;
        /// <summary>
        /// Shared by all operations. It supplies the connection string and credentials, the ADAM
        /// partition DN used to search users, the creation container DN used for groups, and the
        /// search timeouts in minutes, where -1 means no timeout is set.
        /// </summary>
        private DirectoryInfo _directoryInfo;
        /// <summary>
        /// Chosen once in Initialize: Basic for ADAM, otherwise the type DirectoryInfo derives from
        /// the connection protection for non-Windows credentials. It is passed when the LDAP
        /// connection is created.
        /// </summary>
        private AuthType _authTypeForValidation;
        /// <summary>
        /// Created at the end of the dependency setup in Initialize, using the authentication type
        /// chosen above.
        /// </summary>
        private LdapConnection _connection;

        #endregion

        #region DelegationManagementProvider overriden methods

        /// <summary>
        /// Initializes the Extranet Delegation Management Provider.
        /// </summary>
        /// <param name="name">The name of the provider.</param>
        /// <param name="config">The configuration values.</param>
        /// <exception cref="T:System.ArgumentNullException">Configuration values are not provided</exception>
        /// <exception cref="T:System.Configuration.Provider.ProviderException">The configuration values contain configuration attributes not recognized.</exception>
        /// <exception cref="T:System.Configuration.Provider.ProviderException">Directory type is unrecognized</exception>
        /// <exception cref="T:System.Configuration.Provider.ProviderException">Connection username is specified as empty</exception>
        /// <exception cref="T:System.Configuration.Provider.ProviderException">Connection password is specified as empty</exception>
        /// <exception cref="T:System.Configuration.Provider.ProviderException">Always both connection username and password need to be specified</exception>
        /// <exception cref="T:System.Configuration.Provider.ProviderException">An error occurred performing initialization of the provider</exception>
        /// <exception cref="T:System.Configuration.Provider.ProviderException">Client search timeout value is invalid</exception>
        /// <exception cref="T:System.Configuration.Provider.ProviderException">Server search timeout value is invalid</exception>
        public override void Initialize(string name, NameValueCollection config)
        {
            #region Validate the config values

            // A null config is rejected before any default is written into it, because the
            // description default and the later Remove calls change this same collection.
            if (null == config)
            {
                throw new ArgumentNullException("config", "Unable to initialize Extranet Delegation Management provider.");
            }

            if (string.IsNullOrEmpty(name))
            {
                // The name falls back to the class name, because ProviderBase.Initialize rejects a
                // null or empty name.
                name = "ExtranetDelegationManagementProvider";
            }

            // An empty description is removed before the default is added, because
            // NameValueCollection.Add on an existing key appends a second value instead of
            // replacing the first.
            if (string.IsNullOrEmpty(config["description"]))
            {
                config.Remove("description");
                config.Add("description",
                           "Delegation management provider supporting user administartion delegation functionality.");
            }

            // Initialize the abstract base class.
            base.Initialize(name, config);

            // Get encryption attribute.
            string connectionProtection = config["connectionProtection"];

            // A missing connectionProtection defaults to Secure. A given value must be exactly
            // "Secure" or "None" under ordinal comparison, so "secure" or "SSL" throws.
            if (string.IsNullOrEmpty(connectionProtection))
            {
                connectionProtection = "Secure";
            }
            else
            {
                if ((string.Compare(connectionProtection, "Secure", StringComparison.Ordinal) != 0)
                    && (string.Compare(connectionProtection, "None", StringComparison.Ordinal) != 0))
                {
                    throw new ProviderException("ADMembership_InvalidConnectionProtection");
                }
            }

            // Get connectionUsername
            string connectionUsername = config["connectionUsername"];

            // A username key that is present but empty is an error. An absent key (null) means no
            // explicit username, subject to the pairing rule below.
            if ((connectionUsername != null) && (connectionUsername.Length == 0))
            {
                throw new ProviderException("ADMembership_Connection_username_must_not_be_empty");
            }

            // Get connectionPassword
            string connectionPassword = config["connectionPassword"];
            // The password follows the same rule as the username: present but empty throws, absent
            // is allowed.
            if ((connectionPassword != null) && (connectionPassword.Length == 0))
            {
                throw new ProviderException("ADMembership_Connection_password_must_not_be_empty");
            }

            // both connectionUsername and connectionPassword should be specified or not specified
            if (!((connectionUsername == null) || (connectionPassword != null)) ||
                ((connectionPassword != null) && (connectionUsername == null)))
            {
                // Throws when exactly one of username and password is supplied. Username without
                // password makes the first clause true, and password without username makes the
                // second clause true; both or neither pass.
                throw new ProviderException("ADMembership_Username_and_password_reqd");
            }

            // Built even when both values are null, so DirectoryInfo always receives a credential
            // object.
            var credentials = new NetworkCredential(connectionUsername, connectionPassword);

            // Get LDAP connection string
            ConnectionStringSettings connectionStringSettings =
                ConfigurationManager.ConnectionStrings[config["connectionStringName"]];

            // The named connection string must exist in the application configuration and be
            // non-empty. Its value is stored in the base ConnectionString property and passed to
            // DirectoryInfo below.
            if ((null != connectionStringSettings) && !string.IsNullOrEmpty(connectionStringSettings.ConnectionString))
            {
                ConnectionString = connectionStringSettings.ConnectionString;
            }
            else
            {
                throw new ProviderException("ExtranetDelegationManagementProvider connection string cannot be blank.");
            }

            // Both timeouts default to -1 when absent and must otherwise be positive integers,
            // with no upper limit because maxValueAllowed is 0. Searches leave the searcher
            // default for -1 and read any other value as minutes. For example,
            // clientSearchTimeout=5 gives a five-minute ClientTimeout, while 0 or -3 throws.
            Int32 clientSearchTimeout = GetIntValue(config, "clientSearchTimeout", -1, false, 0);
            Int32 serverSearchTimeout = GetIntValue(config, "serverSearchTimeout", -1, false, 0);

            #endregion //config values validation

            #region Create dependencies

            // DirectoryInfo is built from the validated values and exposes the directory type that
            // the next two steps branch on.
            _directoryInfo = new DirectoryInfo(ConnectionString,
                                               credentials,
                                               connectionProtection,
                                               clientSearchTimeout,
                                               serverSearchTimeout,
                                               false);

            // ADAM binds with Basic authentication. For Active Directory, the type comes from the
            // connection protection for non-Windows credentials.
            _authTypeForValidation = _directoryInfo.DirectoryType == DirectoryType.ADAM
                                         ? AuthType.Basic
                                         : _directoryInfo.GetLdapAuthenticationTypes(
                                             _directoryInfo.ConnectionProtection, CredentialsType.NonWindows);

            // Domain and forest names are initialized only for Active Directory, and before the
            // LDAP connection is created.
            if (_directoryInfo.DirectoryType == DirectoryType.AD)
            {
                _directoryInfo.InitializeDomainAndForestName();
            }

            // The connection uses the authentication type chosen above, so that choice must be
            // made first.
            _connection = _directoryInfo.CreateNewLdapConnection(_authTypeForValidation);


            #endregion //create dependencies

            #region Init provider instance.

            // Every recognized key is removed so that any key left over is an attribute the
            // provider does not understand. A new setting must be added to this list, or
            // Initialize will reject it.
            config.Remove("name");
            config.Remove("description");
            config.Remove("connectionStringName");
            config.Remove("connectionProtection");
            config.Remove("connectionUsername");
            config.Remove("connectionPassword");
            config.Remove("clientSearchTimeout");
            config.Remove("serverSearchTimeout");

            // See if unrecognized config attributes are in the collection.
            if (config.Count > 0)
            {
                // Only the first leftover key is inspected, and only a non-empty key fails. The
                // throw happens before _initialized is set, so the instance stays unusable.
                string attribUnrecognized = config.GetKey(0);

                if (!string.IsNullOrEmpty(attribUnrecognized))
                {
                    throw new ProviderException("Provider_unrecognized_attribute");
                }
            }

            _initialized = true;

            #endregion //provider init
        }

        
        /// <summary>
        /// Gets parameter value from configuration collection.
        /// If the <em>valueName</em> is missing in the collection returns default value.
        /// </summary>
        private static int GetIntValue(NameValueCollection config, string valueName, Int32 defaultValue, bool zeroAllowed,
                                      int maxValueAllowed)
        {
            int intValue;
            string stringValue = config[valueName];
            // A missing key returns defaultValue without any range check, which lets callers use a
            // sentinel such as -1 that would fail validation.
            if (stringValue == null)
            {
                return defaultValue;
            }

            // Unparsable text, including numbers beyond the Int32 range, fails with the message
            // that matches the zeroAllowed mode.
            if (!Int32.TryParse(stringValue, out intValue))
            {
                if (zeroAllowed)
                {
                    throw new ProviderException("Value_must_be_non_negative_integer");
                }

                throw new ProviderException("Value_must_be_positive_integer");
            }

            //Int32.TryParse returns true if Int32 set to min value
            if ((zeroAllowed) && (intValue < 0))
            {
                // With zeroAllowed true, 0 passes and negatives fail. With it false, as Initialize
                // uses it, 0 and negatives both fail, so "0" throws
                // Value_must_be_positive_integer.
                throw new ProviderException("Value_must_be_non_negative_integer");
            }

            //Int32.TryParse returns true if Int32 set to min value
            if ((!zeroAllowed) && (!(intValue > 0)))
            {
                throw new ProviderException("Value_must_be_positive_integer");
            }

            // A maxValueAllowed of 0 or less disables the upper bound. Otherwise the bound is
            // inclusive, so a maximum of 10 accepts 10 and rejects 11.
            if ((maxValueAllowed > 0) && (intValue > maxValueAllowed))
            {
                throw new ProviderException("Value_too_big");
            }

            return intValue;
        }

        /// <summary>
        /// Escapes the special characters of a value used in an LDAP search filter.
        /// </summary>
        /// <param name="value">The value to escape.</param>
        /// <returns>The escaped value.</returns>
        internal static string EscapeLdapFilterValue(string value)
        {
            // Null or empty input is returned unchanged. Formatted into a filter, a null value
            // becomes an empty string, as in "(name=)".
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            var builder = new StringBuilder();
            foreach (char character in value)
            {
                // The five characters that carry meaning inside an LDAP filter value are replaced
                // by a backslash and their two-digit hex code, so the value is matched literally
                // rather than read as filter syntax. For example, 'a*(b)' becomes 'a\2a\28b\29'.
                // Every other character passes through unchanged.
                switch (character)
                {
                    case '\\':
                        builder.Append("\\5c");
                        break;
                    case '*':
                        builder.Append("\\2a");
                        break;
                    case '(':
                        builder.Append("\\28");
                        break;
                    case ')':
                        builder.Append("\\29");
                        break;
                    case '\0':
                        builder.Append("\\00");
                        break;
                    default:
                        builder.Append(character);
                        break;
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Escapes the special characters of a search pattern used in an LDAP search filter,
        /// keeping the '*' wildcard.
        /// </summary>
        /// <param name="pattern">The search pattern to escape.</param>
        /// <returns>The escaped search pattern.</returns>
        private static string EscapeLdapFilterPattern(string pattern)
        {
            if (string.IsNullOrEmpty(pattern))
            {
                return pattern;
            }

            // Splitting on '*' and escaping each piece keeps the asterisks as wildcards while
            // escaping everything else. For example, 'sales*(eu)' splits into 'sales' and '(eu)'
            // and rejoins as 'sales*\28eu\29'. A pattern of just '*' splits into two empty pieces
            // and rejoins as '*'.
            return string.Join("*", Array.ConvertAll(pattern.Split('*'), EscapeLdapFilterValue));
        }


        /// <summary>
        /// Transforms AD user names to list of DNs.
        /// </summary>
        /// <param name="userNames">AD user names.</param>
        /// <returns>The user DNs</returns>
        private string[] GetUserDNs(ICollection<string> userNames)
        {
            // Returns an empty array for a null or empty collection. Otherwise it returns at most
            // one DN per name, in input order, with duplicate names producing duplicate DNs.
            var list = new List<string>();
            if (null != userNames && userNames.Count > 0)
            {
                foreach (string userName in userNames)
                {
                    // A fresh entry on the ADAM partition is obtained and disposed for each name.
                    // Users are therefore searched across the whole partition, not only under the
                    // creation container that holds the groups.
                    DirectoryEntryHolder directoryEntryHolder = ActiveDirectoryConnectionHelper.GetDirectoryEntry(
                        _directoryInfo, _directoryInfo.ADAMPartitionDN, true);

                    using (DirectoryEntry deDirectory = directoryEntryHolder.DirectoryEntry)
                    {
                        // Users are located by an exact userPrincipalName match on the escaped
                        // name.
                        var searcher = new DirectorySearcher(deDirectory)
                                           {
                                               Filter = String.Format("(userPrincipalName={0})", EscapeLdapFilterValue(userName)),
                                               SearchScope = SearchScope.Subtree
                                           };

                        if (_directoryInfo.ClientSearchTimeout != (-1))
                        {
                            // The stored timeout counts minutes, so TimeSpan(0, 2, 0) gives two
                            // minutes for how long the client waits on the search.
                            searcher.ClientTimeout = new TimeSpan(0, _directoryInfo.ClientSearchTimeout, 0);
                        }

                        if (_directoryInfo.ServerSearchTimeout != (-1))
                        {
                            // ServerPageTimeLimit bounds how long the server spends on one page of
                            // results, on the same minute scale.
                            searcher.ServerPageTimeLimit = new TimeSpan(0, _directoryInfo.ServerSearchTimeout, 0);
                        }

                        SearchResult foundEntry = searcher.FindOne();

                        if (null != foundEntry)
                        {
                            DirectoryEntry deUser = foundEntry.GetDirectoryEntry();

                            // A found user without a distinguishedName value is skipped without an
                            // error, so the result can be shorter than the input.
                            if (deUser.Properties.Contains("distinguishedName"))
                            {
                                list.Add((string)deUser.Properties["distinguishedName"].Value);
                            }
                        }
                        else
                        {
                            // An unknown name aborts the whole conversion. Every caller converts
                            // before CommitChanges, so nothing is written when any name is
                            // unknown.
                            throw new ProviderException(String.Format("Unable to find user {0}", userName));
                        }
                    }
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// Determines whether the delegation group exists in the data source.
        /// </summary>
        /// <param name="delegationGroupName">The delegation group name.</param>
        /// <returns>
        /// <c>true</c> if delegation group exists in the data source; otherwise, <c>false</c>.
        /// </returns>
        public override bool DelegationGroupExists(string delegationGroupName)
        {
            // The initialization check sits outside the try, so its ProviderException reaches the
            // caller without the wrapper used below.
            if (!_initialized)
            {
                throw new ProviderException("Delegation management provider is not initialized.");
            }

            try
            {
                // Groups are searched in the whole subtree under the creation container. The same
                // holder, search and timeout pattern is repeated by every group operation in this
                // class.
                DirectoryEntryHolder directoryEntryHolder = ActiveDirectoryConnectionHelper.GetDirectoryEntry(
                    _directoryInfo, _directoryInfo.CreationContainerDN, true);

                using (DirectoryEntry deDirectory = directoryEntryHolder.DirectoryEntry)
                {
                    // Matches a group object whose name equals the escaped value exactly. Because
                    // FindOne is used, a second group with the same name elsewhere in the subtree
                    // does not change the answer.
                    var searcher = new DirectorySearcher(deDirectory)
                                       {
                                           Filter =
                                               String.Format("(&(objectClass=group)(name={0}))", EscapeLdapFilterValue(delegationGroupName)),
                                           SearchScope = SearchScope.Subtree
                                       };

                    if (_directoryInfo.ClientSearchTimeout != (-1))
                    {
                        searcher.ClientTimeout = new TimeSpan(0, _directoryInfo.ClientSearchTimeout, 0);
                    }

                    if (_directoryInfo.ServerSearchTimeout != (-1))
                    {
                        searcher.ServerPageTimeLimit = new TimeSpan(0, _directoryInfo.ServerSearchTimeout, 0);
                    }

                    SearchResult foundEntry = searcher.FindOne();

                    if (null != foundEntry)
                    {
                        return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                // Every failure, including a bind or timeout error, becomes a ProviderException
                // carrying the original as its inner exception. An unreachable directory therefore
                // throws instead of returning false.
                throw new ProviderException(string.Format("Unable to verify whether the delegation group {0} exists.",
                                                          delegationGroupName), ex);
            }
        }

        /// <summary>
        /// Creates the delegation group in the data source.
        /// </summary>
        /// <param name="delegationGroupName">The delegation group name.</param>
        /// <param name="delegationGroupDescription">The delegation group description.</param>
        /// <param name="applicationNames">The application names the delegation group is applied to</param>
        /// <param name="memberNames">The delegation group member names.</param>
        /// <returns>
        /// <c>true</c> if delegation group was successfully created; otherwise, <c>false</c>.
        /// </returns>
        /// <exception cref="T:System.Configuration.Provider.ProviderException">Delegation management provider is not initialized.</exception>
        public override bool CreateDelegationGroup(string delegationGroupName, string delegationGroupDescription,
                                                   List<string> applicationNames, List<string> memberNames)
        {
            if (!_initialized)
            {
                throw new ProviderException("Delegation management provider is not initialized.");
            }

            // The existence check runs before the try, so "already defined" and any lookup failure
            // from DelegationGroupExists reach the caller without the "Unable to create" wrapper.
            if (DelegationGroupExists(delegationGroupName))
            {
                    throw new ProviderException(String.Format("Delegation Group {0} is already defined", delegationGroupName));
            }
            
            try
            {
                DirectoryEntryHolder directoryEntryHolder = ActiveDirectoryConnectionHelper.GetDirectoryEntry(
                    _directoryInfo, _directoryInfo.CreationContainerDN, true);

                using (DirectoryEntry deDirectory = directoryEntryHolder.DirectoryEntry)
                {
                    // The child entry is only staged here under the relative name CN=<group name>.
                    // Nothing reaches the directory until CommitChanges.
                    DirectoryEntry deGroup = deDirectory.Children.Add(String.Format("CN={0}", delegationGroupName),
                                                                      "group");



                    const GroupType groupType = GroupType.GlobalSecurity;

                    try
                    {
                        deGroup.Properties["objectClass"].Value = "group";
                        // The enum passes through uint and then int under unchecked, so a flag
                        // value above Int32.MaxValue keeps its bit pattern and is written as a
                        // signed decimal string.
                        deGroup.Properties["groupType"].Add(unchecked((int)(uint)groupType).ToString());

                        if (!string.IsNullOrEmpty(delegationGroupDescription))
                        {
                            deGroup.Properties["description"].Add(delegationGroupDescription);
                        }

                        // applicationNames is written only when the list has entries, so a null or
                        // empty list leaves the attribute absent.
                        if (null != applicationNames && applicationNames.Count > 0)
                        {
                            deGroup.Properties["applicationNames"].AddRange(applicationNames.ToArray());
                        }

                        if (null != memberNames && memberNames.Count > 0)
                        {
                            // Member names are turned into DNs before the commit. An unknown name
                            // throws from GetUserDNs, so the group is never created.
                            deGroup.Properties["member"].AddRange(GetUserDNs(memberNames));
                        }

                        // CommitChanges creates the entry with all the staged attributes. A
                        // rejection here is wrapped by the outer catch.
                        deGroup.CommitChanges();
                    }
                    finally
                    {
                        // Mono's LDAP client can throw NullReferenceException while it disconnects, as in ClosingDirectoryEntry.
                        try
                        {
                            deGroup.Dispose();
                        }
                        catch (NullReferenceException)
                        {
                        }
                    }
                }
                // Every path that does not throw returns true; failures are always reported as
                // exceptions.
                return true;
            }
            catch (Exception ex)
            {
                // Any failure inside the try, including the ProviderException from GetUserDNs, is
                // wrapped with the group name and keeps the original as its inner exception.
                throw new ProviderException(string.Format("Unable to create delegation group {0}.",
                                                          delegationGroupName), ex);
            }
        }

        /// <summary>
        /// Updates the delegation group in the data source.
        /// </summary>
        /// <param name="delegationGroupName">The delegation group name.</param>
        /// <param name="delegationGroupDescription">The delegation group description.</param>
        /// <param name="applicationNames">The application names the delegation group is applied to</param>
        /// <param name="memberNames">The delegation group member names.</param>
        /// <returns>
        /// <c>true</c> if delegation group was successfully updated; otherwise, <c>false</c>.
        /// </returns>
        /// <exception cref="T:System.Configuration.Provider.ProviderException">Delegation management provider is not initialized.</exception>
        public override bool UpdateDelegationGroup(string delegationGroupName, string delegationGroupDescription,
                                                   List<string> applicationNames, List<string> memberNames)
        {
            if (!_initialized)
            {
                throw new ProviderException("Delegation management provider is not initialized.");
            }

            // Unlike Create, this requires the group to exist. The check and the search below are
            // two separate lookups.
            if (!DelegationGroupExists(delegationGroupName))
            {
                throw new ProviderException(String.Format("Delegation Group {0} does not exist.", delegationGroupName));
            }

            try
            {
                DirectoryEntryHolder directoryEntryHolder = ActiveDirectoryConnectionHelper.GetDirectoryEntry(
                    _directoryInfo, _directoryInfo.CreationContainerDN, true);

                using (DirectoryEntry deDirectory = directoryEntryHolder.DirectoryEntry)
                {
                    var searcher = new DirectorySearcher(deDirectory)
                                       {
                                           Filter =
                                               String.Format("(&(objectClass=group)(name={0}))", EscapeLdapFilterValue(delegationGroupName)),
                                           SearchScope = SearchScope.Subtree
                                       };

                    if (_directoryInfo.ClientSearchTimeout != (-1))
                    {
                        searcher.ClientTimeout = new TimeSpan(0, _directoryInfo.ClientSearchTimeout, 0);
                    }

                    if (_directoryInfo.ServerSearchTimeout != (-1))
                    {
                        searcher.ServerPageTimeLimit = new TimeSpan(0, _directoryInfo.ServerSearchTimeout, 0);
                    }

                    SearchResult foundEntry = searcher.FindOne();

                    if (null != foundEntry)
                    {
                        // The changes below are staged on the entry bound from the search result,
                        // then written together by CommitChanges.
                        DirectoryEntry deGroup = foundEntry.GetDirectoryEntry();
                        // An existing description is replaced, or cleared by assigning null when
                        // the new one is empty. An absent description is added only when the new
                        // one is non-empty, so an empty value never creates the attribute.
                        if (deGroup.Properties.Contains("description"))
                        {
                            deGroup.Properties["description"].Value = string.IsNullOrEmpty(delegationGroupDescription)
                                                                          ? null
                                                                          : delegationGroupDescription;
                        }
                        else if (!string.IsNullOrEmpty(delegationGroupDescription))
                        {
                            deGroup.Properties["description"].Add(delegationGroupDescription);
                        }

                        // applicationNames and member are replaced wholesale rather than merged:
                        // cleared when present, then refilled from the arguments. A null
                        // applicationNames list becomes an empty array, leaving the group with no
                        // application names.
                        if (deGroup.Properties.Contains("applicationNames"))
                        {
                            deGroup.Properties["applicationNames"].Clear();
                        }
                        deGroup.Properties["applicationNames"].AddRange((applicationNames ?? new List<string>()).ToArray());

                        if (deGroup.Properties.Contains("member"))
                        {
                            deGroup.Properties["member"].Clear();
                        }
                        // A null or empty memberNames list yields no DNs, so the update removes
                        // every member. An unknown name throws before the commit, and the group
                        // stays unchanged.
                        deGroup.Properties["member"].AddRange(GetUserDNs(memberNames));

                        deGroup.CommitChanges();
                    }
                }
                // If the second search finds no group, nothing is written and true is still
                // returned.
                return true;
            }
            catch (Exception ex)
            {
                // Failures inside the try are wrapped with the group name and keep the original
                // exception as the inner exception.
                throw new ProviderException(string.Format("Unable to create delegation group {0}.",
                                                          delegationGroupName), ex);
            }
        }

        /// <summary>
        /// Deletes the delegation group in the data source.
        /// </summary>
        /// <param name="delegationGroupName">The delegation group name.</param>
        /// <exception cref="T:System.Configuration.Provider.ProviderException">Delegation management provider is not initialized.</exception>
        public override bool DeleteDelegationGroup(string delegationGroupName)
        {
            if (!_initialized)
            {
                throw new ProviderException("Delegation management provider is not initialized.");
            }

            // No existence check runs first, so a name with no matching group returns true without
            // changing anything.
            try
            {
                DirectoryEntryHolder directoryEntryHolder = ActiveDirectoryConnectionHelper.GetDirectoryEntry(
                    _directoryInfo, _directoryInfo.CreationContainerDN, true);

                using (DirectoryEntry deDirectory = directoryEntryHolder.DirectoryEntry)
                {
                    var searcher = new DirectorySearcher(deDirectory)
                                       {
                                           Filter =
                                               String.Format("(&(objectClass=group)(name={0}))", EscapeLdapFilterValue(delegationGroupName)),
                                           SearchScope = SearchScope.Subtree
                                       };

                    if (_directoryInfo.ClientSearchTimeout != (-1))
                    {
                        searcher.ClientTimeout = new TimeSpan(0, _directoryInfo.ClientSearchTimeout, 0);
                    }

                    if (_directoryInfo.ServerSearchTimeout != (-1))
                    {
                        searcher.ServerPageTimeLimit = new TimeSpan(0, _directoryInfo.ServerSearchTimeout, 0);
                    }

                    SearchResult foundEntry = searcher.FindOne();

                    if (null != foundEntry)
                    {
                        DirectoryEntry deGroup = foundEntry.GetDirectoryEntry();
                        // DeleteTree removes the group entry together with any child entries
                        // beneath it in a single call.
                        deGroup.DeleteTree();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Directory failures are wrapped with the group name and keep the original as the
                // inner exception.
                throw new ProviderException(string.Format("Unable to delete delegation group {0}.",
                                                          delegationGroupName), ex);
            }
        }

        /// <summary>
        /// Adds the user to the existing delegation group in the data source.
        /// </summary>
        /// <param name="delegationGroupName">The delegation group that user needs to be added to.</param>
        /// <param name="memberName">Member name to add to the delegation group</param>
        /// <returns><c>true</c> if user was successfully added; otherwise, <c>false</c></returns>
        /// <exception cref="T:System.Configuration.Provider.ProviderException">Delegation management provider is not initialized.</exception>
        /// <exception cref="T:System.Configuration.Provider.ProviderException">User is already a member of the delegation group.</exception>
        public override bool AddDelegationGroupMember(string delegationGroupName, string memberName)
        {
            if (!_initialized)
            {
                throw new ProviderException("Delegation management provider is not initialized.");
            }

            // This check sits outside the try, so "does not exist" reaches the caller exactly as
            // thrown.
            if (!DelegationGroupExists(delegationGroupName))
            {
                throw new ProviderException(String.Format("Delegation Group {0} does not exist.", delegationGroupName));
            }

            try
            {
                DirectoryEntryHolder directoryEntryHolder = ActiveDirectoryConnectionHelper.GetDirectoryEntry(
                    _directoryInfo, _directoryInfo.CreationContainerDN, true);

                using (DirectoryEntry deDirectory = directoryEntryHolder.DirectoryEntry)
                {
                    var searcher = new DirectorySearcher(deDirectory)
                                       {
                                           Filter =
                                               String.Format("(&(objectClass=group)(name={0}))", EscapeLdapFilterValue(delegationGroupName)),
                                           SearchScope = SearchScope.Subtree
                                       };

                    if (_directoryInfo.ClientSearchTimeout != (-1))
                    {
                        searcher.ClientTimeout = new TimeSpan(0, _directoryInfo.ClientSearchTimeout, 0);
                    }

                    if (_directoryInfo.ServerSearchTimeout != (-1))
                    {
                        searcher.ServerPageTimeLimit = new TimeSpan(0, _directoryInfo.ServerSearchTimeout, 0);
                    }

                    SearchResult foundEntry = searcher.FindOne();

                    if (null != foundEntry)
                    {
                        DirectoryEntry deGroup = foundEntry.GetDirectoryEntry();
                        // The single name is converted to its DN. An unknown user throws
                        // ProviderException, which the ProviderException handler below passes
                        // through unchanged. The DN is appended to member and written by
                        // CommitChanges.
                        deGroup.Properties["member"].AddRange(GetUserDNs((new List<string> {memberName})));
                        deGroup.CommitChanges();
                        return true;
                    }

                    // Reached only when the group is no longer found between the existence check
                    // and this search.
                    throw new ProviderException(String.Format("Unable to find delegation group {0}",
                                                               delegationGroupName));
                }
            }
            catch (DirectoryServicesCOMException dsCOM)
            {
                // The code treats this error code from the commit as a duplicate member and
                // reports it as a specific ProviderException. Any other directory COM error is
                // rethrown unchanged, not wrapped.
                if (dsCOM.ErrorCode == ERR_DS_ATTRIBUTE_OR_VALUE_EXISTS)
                {
                    throw new ProviderException(
                        string.Format("User {0} is already a member of the delegation group {1}.",
                                      memberName, delegationGroupName),
                        dsCOM);
                }
                throw;
            }
            catch (ProviderException)
            {
                // Catch clauses are tried in order, so ProviderException from the lookups above is
                // rethrown as is before the general handler can wrap it.
                throw;
            }
            catch (Exception ex)
            {
                // All remaining exceptions are wrapped with the group name.
                throw new ProviderException(string.Format("Unable to create delegation group {0}.",
                                                          delegationGroupName), ex);
            }
        }

        /// <summary>
        /// Removes the user from the existing delegation group in the data source.
        /// </summary>
        /// <param name="delegationGroupName">The delegation group that user needs to be removed from.</param>
        /// <param name="memberName">Member name to remove from the delegation group</param>
        /// <returns><c>true</c> if user was successfully removed; otherwise, <c>false</c></returns>
        /// <exception cref="T:System.Configuration.Provider.ProviderException">Delegation management provider is not initialized.</exception>
        /// <exception cref="T:System.Configuration.Provider.ProviderException">User is not a member of the delegation group.</exception>        
        public override bool RemoveDelegationGroupMember(string delegationGroupName, string memberName)
        {
            if (!_initialized)
            {
                throw new ProviderException("Delegation management provider is not initialized.");
            }

            if (!DelegationGroupExists(delegationGroupName))
            {
                throw new ProviderException(String.Format("Delegation Group {0} does not exist.", delegationGroupName));
            }

            try
            {
                DirectoryEntryHolder directoryEntryHolder = ActiveDirectoryConnectionHelper.GetDirectoryEntry(
                    _directoryInfo, _directoryInfo.CreationContainerDN, true);

                using (DirectoryEntry deDirectory = directoryEntryHolder.DirectoryEntry)
                {
                    var searcher = new DirectorySearcher(deDirectory)
                                       {
                                           Filter =
                                               String.Format("(&(objectClass=group)(name={0}))", EscapeLdapFilterValue(delegationGroupName)),
                                           SearchScope = SearchScope.Subtree
                                       };

                    if (_directoryInfo.ClientSearchTimeout != (-1))
                    {
                        searcher.ClientTimeout = new TimeSpan(0, _directoryInfo.ClientSearchTimeout, 0);
                    }

                    if (_directoryInfo.ServerSearchTimeout != (-1))
                    {
                        searcher.ServerPageTimeLimit = new TimeSpan(0, _directoryInfo.ServerSearchTimeout, 0);
                    }

                    SearchResult foundEntry = searcher.FindOne();

                    if (null != foundEntry)
                    {
                        // The group entry is bound first, but nothing changes on it until the
                        // member DN has been resolved.
                        DirectoryEntry deGroup = foundEntry.GetDirectoryEntry();

                        // The member name is resolved to a DN first, and an unknown user throws
                        // before any change. A user without distinguishedName gives an empty
                        // array, in which case the commit below runs with nothing staged.
                        string[] userDNs = GetUserDNs((new List<string> { memberName }));
                        if (null != userDNs && userDNs.Length>0)
                        {
                            // Only the first DN is removed. Remove on the property collection
                            // stages the deletion that CommitChanges sends.
                            deGroup.Properties["member"].Remove(userDNs[0]);
                        }

                        deGroup.CommitChanges();
                        return true;
                    }
                    
                    throw new ProviderException(String.Format("Unable to find delegation group {0}",
                                                               delegationGroupName));
                }
            }
            catch (DirectoryServicesCOMException dsCOM)
            {
                // The code treats this error code as the DN not being present in member and
                // reports "not a member". Unlike AddDelegationGroupMember, every other COM error
                // is wrapped as "Undefined directory error." instead of being rethrown.
                if (dsCOM.ErrorCode == ERR_DS_NO_ATTRIBUTE_OR_VALUE)
                {
                    throw new ProviderException(
                        String.Format("User {0} is not a member of the delegation group {1}.",
                                      memberName, delegationGroupName),
                        dsCOM);
                }
                throw new ProviderException("Undefined directory error.", dsCOM);
            }
            catch (ProviderException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new ProviderException(string.Format("Unable to create delegation group {0}.",
                                                          delegationGroupName), ex);
            }
        }

        /// <summary>
        /// Gets the member delegation groups.
        /// </summary>
        /// <param name="memberName">Name of the member.</param>
        /// <returns>List of delegation groups the member is having access to</returns>
        /// <exception cref="T:System.Configuration.Provider.ProviderException">Delegation management provider is not initialized.</exception>
        public override List<string> GetMemberDelegationGroups(string memberName)
        {
            if (!_initialized)
            {
                throw new ProviderException("Delegation management provider is not initialized.");
            }
            // Created before the try and filled in the order of the user's memberOf values.
            var delegationGroups = new List<string>();

            try
            {
                // A null or empty name skips the lookup and reaches the throw after this block,
                // which the ProviderException handler rethrows unchanged.
                if (!string.IsNullOrEmpty(memberName))
                {
                    // The user is searched under the ADAM partition by exact userPrincipalName,
                    // the same way GetUserDNs finds users.
                    DirectoryEntryHolder directoryEntryHolder = ActiveDirectoryConnectionHelper.GetDirectoryEntry(
                        _directoryInfo, _directoryInfo.ADAMPartitionDN, true);

                    using (DirectoryEntry deDirectory = directoryEntryHolder.DirectoryEntry)
                    {
                        var searcher = new DirectorySearcher(deDirectory)
                                           {
                                               Filter = string.Format("(userPrincipalName={0})", EscapeLdapFilterValue(memberName)),
                                               SearchScope = SearchScope.Subtree
                                           };

                        if (_directoryInfo.ClientSearchTimeout != (-1))
                        {
                            searcher.ClientTimeout = new TimeSpan(0, _directoryInfo.ClientSearchTimeout, 0);
                        }

                        if (_directoryInfo.ServerSearchTimeout != (-1))
                        {
                            searcher.ServerPageTimeLimit = new TimeSpan(0, _directoryInfo.ServerSearchTimeout, 0);
                        }

                        SearchResult foundEntry = searcher.FindOne();

                        if (null != foundEntry)
                        {
                            DirectoryEntry deUser = foundEntry.GetDirectoryEntry();
                            if (deUser.Properties.Contains("memberOf"))
                            {
                                // PropertyValueCollection.Value returns an object array only when
                                // the attribute holds more than one value, and the single value
                                // otherwise. One value is wrapped so the loop always sees an
                                // array; a Count of 1 gives a one-element array.
                                object[] memberOf = deUser.Properties["memberOf"].Count > 1
                                                        ? (object[])deUser.Properties["memberOf"].Value
                                                        : new[] { deUser.Properties["memberOf"].Value };
                                foreach (string dn in memberOf)
                                {
                                    // A group counts as a delegation group only when the creation
                                    // container DN appears inside its DN. The test is an ordinal,
                                    // case-sensitive substring match, so "OU=Deleg,DC=x" matches
                                    // inside "CN=G1,OU=Deleg,DC=x" but a differently cased DN does
                                    // not.
                                    if (dn.Contains(_directoryInfo.CreationContainerDN))
                                    {
                                        // Each matching group is bound by its DN to read its name
                                        // attribute, and a group without a name is skipped.
                                        DirectoryEntryHolder deHolder = ActiveDirectoryConnectionHelper.GetDirectoryEntry
                                            (_directoryInfo, dn, true);
                                        using (DirectoryEntry deGroup = deHolder.DirectoryEntry)
                                        {
                                            if (deGroup.Properties.Contains("name"))
                                            {
                                                delegationGroups.Add((string)deGroup.Properties["name"].Value);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // An unknown user is an error rather than an empty list. An empty list
                            // means the user belongs to no group under the creation container.
                            throw new ProviderException(String.Format("Unable to find user {0}", memberName));
                        }
                    }
                    return delegationGroups;
                }

                throw new ProviderException(
                    "Unable to retireve delegation groups. Member name may not be Null or empty.");
            }
            catch (ProviderException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Other failures are wrapped without the member name and keep the original as the
                // inner exception.
                throw new ProviderException("Unable to get user delegation groups.", ex);
            }
        }

        /// <summary>
        /// Finds the delegation group(s).
        /// </summary>
        /// <param name="nameSearchPattern">The name search pattern.</param>
        /// <returns>List of delegation groups matching the specified search criteria</returns>
        /// <exception cref="T:System.Configuration.Provider.ProviderException">Delegation management provider is not initialized.</exception>
        public override List<DelegationGroup> FindDelegationGroups(string nameSearchPattern)
        {
            if (!_initialized)
            {
                throw new ProviderException("Delegation management provider is not initialized.");
            }

            // Filled with one entry per search result, in the order the directory returns them.
            List<DelegationGroup> delegationGroupsList = new List<DelegationGroup>();

            try
            {
                DirectoryEntryHolder directoryEntryHolder = ActiveDirectoryConnectionHelper.GetDirectoryEntry(
                    _directoryInfo, _directoryInfo.CreationContainerDN, true);

                using (DirectoryEntry deDirectory = directoryEntryHolder.DirectoryEntry)
                {
                    // The pattern keeps '*' as a wildcard through EscapeLdapFilterPattern, so
                    // 'Sales*' matches every group whose name starts with Sales. A null or empty
                    // pattern formats as "(name=)".
                    using (var searcher = new DirectorySearcher(deDirectory)
                                   {
                                       Filter =
                                           string.Format("(&(objectClass=group)(name={0}))", EscapeLdapFilterPattern(nameSearchPattern)),
                                       SearchScope = SearchScope.Subtree
                                   })
                    {
                        if (_directoryInfo.ClientSearchTimeout != (-1))
                        {
                            searcher.ClientTimeout = new TimeSpan(0, _directoryInfo.ClientSearchTimeout, 0);
                        }

                        if (_directoryInfo.ServerSearchTimeout != (-1))
                        {
                            searcher.ServerPageTimeLimit = new TimeSpan(0, _directoryInfo.ServerSearchTimeout, 0);
                        }

                        // FindAll returns every match. The result collection is disposed by the
                        // using block after the groups have been built.
                        using (SearchResultCollection foundEntries = searcher.FindAll())
                        {
                            foreach (SearchResult searchResult in foundEntries)
                            {
                                if (null != searchResult)
                                {
                                    // Both lists start empty, so a group without members or
                                    // applications still returns non-null lists. Name and
                                    // Description stay null when those attributes are absent.
                                    var foundGroup = new DelegationGroup()
                                                         {
                                                             ApplicationNameList = new List<string>(),
                                                             MemberNameList = new List<string>()
                                                         };

                                    DirectoryEntry deGroup = searchResult.GetDirectoryEntry();

                                    if (deGroup.Properties.Contains("name"))
                                    {
                                        foundGroup.Name = (string) deGroup.Properties["name"].Value;
                                    }

                                    if (deGroup.Properties.Contains("description"))
                                    {
                                        // Multiple description values are joined with a newline in
                                        // the order returned, so "A" and "B" give "A\nB". A single
                                        // value is used as is.
                                        object[] descriptions = deGroup.Properties["description"].Count > 1
                                                                    ? (object[]) deGroup.Properties["description"].Value
                                                                    : new[] {deGroup.Properties["description"].Value};
                                        foreach (string description in descriptions)
                                            foundGroup.Description = foundGroup.Description == null ? description : string.Format("{0}\n{1}", foundGroup.Description, description);
                                    }

                                    if (deGroup.Properties.Contains("member"))
                                    {
                                        object[] members = deGroup.Properties["member"].Count > 1
                                                               ? (object[])deGroup.Properties["member"].Value
                                                               : new[]
                                                                     {
                                                                         deGroup.Properties["member"].Value
                                                                     };

                                        if (null != members)
                                        {
                                            foreach (string member in members)
                                            {
                                                // Each member DN is bound separately to read its
                                                // userPrincipalName, so a group with n members costs
                                                // n extra binds. Entries without that attribute are
                                                // left out of MemberNameList.
                                                using (DirectoryEntry deUser =
                                                                ActiveDirectoryConnectionHelper.GetDirectoryEntry
                                                                (_directoryInfo, member, true).DirectoryEntry)
                                                    {
                                                        if (deUser.Properties.Contains("userPrincipalName"))
                                                        {
                                                            foundGroup.MemberNameList.Add(
                                                                (string) deUser.Properties["userPrincipalName"].Value);
                                                        }
                                                    }
                                            }
                                        }
                                    }

                                    if (deGroup.Properties.Contains("applicationNames"))
                                    {
                                        object[] apps = deGroup.Properties["applicationNames"].Count > 1
                                                               ? (object[])deGroup.Properties["applicationNames"].Value
                                                               : new[]
                                                                     {
                                                                         deGroup.Properties["applicationNames"].Value
                                                                     };

                                        // applicationNames values are copied in directory order,
                                        // with the same single-or-array handling as description.
                                        foreach (string app in apps)
                                            foundGroup.ApplicationNameList.Add(app);
                                    }
                                    delegationGroupsList.Add(foundGroup);
                                }
                            }

                            return delegationGroupsList;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, even while resolving a single member of a single group, abandons
                // the whole search and is wrapped in one ProviderException.
                throw new ProviderException("Unable to find delegation groups.", ex);
            }
        }

        /// <summary>
        /// Gets the delegation group object.
        /// </summary>
        /// <param name="delegationGroupName">Name of the delegation group.</param>
        /// <returns>Delegation group found in the data source by the specified name</returns>
        /// <exception cref="T:System.Configuration.Provider.ProviderException">Delegation management provider is not initialized.</exception>
        public override DelegationGroup GetDelegationGroup(string delegationGroupName)
        {
            if (!_initialized)
            {
                throw new ProviderException("Delegation management provider is not initialized.");
            }

            try
            {
                DirectoryEntryHolder directoryEntryHolder = ActiveDirectoryConnectionHelper.GetDirectoryEntry(
                    _directoryInfo, _directoryInfo.CreationContainerDN, true);

                using (DirectoryEntry deDirectory = directoryEntryHolder.DirectoryEntry)
                {
                    // Uses the exact escaped name rather than a pattern, together with FindOne, so
                    // at most one group is mapped even if several share the name.
                    var searcher = new DirectorySearcher(deDirectory)
                                       {
                                           Filter =
                                               string.Format("(&(objectClass=group)(name={0}))", EscapeLdapFilterValue(delegationGroupName)),
                                           SearchScope = SearchScope.Subtree
                                       };

                    if (_directoryInfo.ClientSearchTimeout != (-1))
                    {
                        searcher.ClientTimeout = new TimeSpan(0, _directoryInfo.ClientSearchTimeout, 0);
                    }

                    if (_directoryInfo.ServerSearchTimeout != (-1))
                    {
                        searcher.ServerPageTimeLimit = new TimeSpan(0, _directoryInfo.ServerSearchTimeout, 0);
                    }

                    SearchResult foundEntry = searcher.FindOne();

                    if (null != foundEntry)
                    {
                        // The mapping below repeats the one in FindDelegationGroups, so a change
                        // to how attributes are read must be made in both places.
                        var foundGroup = new DelegationGroup
                                         {
                                             ApplicationNameList = new List<string>(),
                                             MemberNameList = new List<string>()
                                         };

                        // Name, description, members and applicationNames are each read only when
                        // present on the entry.
                        DirectoryEntry deGroup = foundEntry.GetDirectoryEntry();
                        if (deGroup.Properties.Contains("name"))
                        {
                            foundGroup.Name = (string)deGroup.Properties["name"].Value;
                        }

                        if (deGroup.Properties.Contains("description"))
                        {
                            object[] descriptions = deGroup.Properties["description"].Count > 1
                                                        ? (object[])deGroup.Properties["description"].Value
                                                        : new[] { deGroup.Properties["description"].Value };
                            foreach (string description in descriptions)
                                foundGroup.Description = foundGroup.Description == null ? description : string.Format("{0}\n{1}", foundGroup.Description, description);
                        }

                        if (deGroup.Properties.Contains("member"))
                        {
                            object[] members = deGroup.Properties["member"].Count > 1
                                                    ? (object[])deGroup.Properties["member"].Value
                                                    : new[]
                                                             {
                                                                 deGroup.Properties["member"].Value
                                                             };

                            if (null != members)
                            {
                                foreach (string member in members)
                                {
                                    // Member DNs are resolved to user principal names one bind at
                                    // a time; entries without one are skipped.
                                    using (DirectoryEntry deUser =
                                                    ActiveDirectoryConnectionHelper.GetDirectoryEntry
                                                    (_directoryInfo, member, true).DirectoryEntry)
                                        {
                                            if (deUser.Properties.Contains("userPrincipalName"))
                                            {
                                                foundGroup.MemberNameList.Add(
                                                    (string)deUser.Properties["userPrincipalName"].Value);
                                            }
                                        }
                                }
                            }
                        }

                        if (deGroup.Properties.Contains("applicationNames"))
                        {
                            object[] apps = deGroup.Properties["applicationNames"].Count > 1
                                                   ? (object[])deGroup.Properties["applicationNames"].Value
                                                   : new[]
                                                             {
                                                                 deGroup.Properties["applicationNames"].Value
                                                             };

                            foreach (string app in apps)
                                foundGroup.ApplicationNameList.Add(app);
                        }

                        return foundGroup;
                    }

                    // A group that is not found yields null rather than an exception, so callers
                    // must check for null.
                    return null;
                }
            }
            catch (Exception ex)
            {
                // Failures are wrapped with the group name and keep the original as the inner
                // exception.
                throw new ProviderException(
                    string.Format("Unable to retrieve delegation group {0}.", delegationGroupName), ex);
            }
        }

        #endregion

    
        
    }

}
