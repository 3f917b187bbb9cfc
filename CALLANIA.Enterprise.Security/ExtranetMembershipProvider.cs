/*
 * Turns provider settings into a DirectoryInfo in Initialize, then answers user look-ups by LDAP
 * search. Both GetUser overloads build a filter around an escaped value (userPrincipalName or SID
 * string) and pass it to FindUser. FindUser searches the whole subtree of the container's
 * partition, re-opens the first hit and copies its attributes into an ExtranetMembershipUser.
 * Initialize must run first: every look-up reads the DirectoryInfo it stores.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Configuration.Provider;
using System.DirectoryServices;
using System.Net;
using System.Security.Principal;
using System.Web.Security;
using SearchScope = System.DirectoryServices.SearchScope;

namespace CALLANIA.Enterprise.Security
{
    /// <summary>
    /// A <see cref="MembershipProvider"/> that reads users from Active Directory or ADAM and hands them back as
    /// <see cref="ExtranetMembershipUser"/>: a user's name is its userPrincipalName and its key its SID (objectSid).
    /// Only the look-ups are supported; the other members throw <see cref="NotSupportedException"/>.
    /// </summary>
    public class ExtranetMembershipProvider : MembershipProvider
    {
        /// <summary>
        /// Set once by Initialize and read by FindUser on every look-up; its constructor has
        /// already read the server's root DSE, so partition, protection and bind flags are fixed
        /// here.
        /// </summary>
        private DirectoryInfo _directoryInfo;

        /// <summary>
        /// Initializes the provider from connectionStringName (an LDAP://server:port/containerDN connection
        /// string), connectionUsername, connectionPassword, connectionProtection (Secure or None),
        /// clientSearchTimeout and serverSearchTimeout (minutes).
        /// </summary>
        public override void Initialize(string name, NameValueCollection config)
        {
            // Checked before base.Initialize so a missing configuration fails with this message,
            // not later on an indexer.
            if (null == config)
            {
                throw new ArgumentNullException("config", "Unable to initialize Extranet Membership provider.");
            }

            // A blank name falls back to the type name, because the base initializer rejects an
            // empty one.
            if (string.IsNullOrEmpty(name))
            {
                name = "ExtranetMembershipProvider";
            }

            base.Initialize(name, config);

            // The setting names an entry in connectionStrings; a missing entry or an empty string
            // both end here as a ProviderException.
            ConnectionStringSettings connection = ConfigurationManager.ConnectionStrings[config["connectionStringName"]];
            if (null == connection || string.IsNullOrEmpty(connection.ConnectionString))
            {
                throw new ProviderException("ExtranetMembershipProvider connection string cannot be blank.");
            }

            // Unset values take defaults: protection "Secure", and -1 for each timeout, which
            // FindUser reads as "leave the searcher's default". A non-numeric timeout makes
            // int.Parse throw. An empty connectionUsername makes DirectoryInfo bind with the
            // process's Windows identity. The constructor contacts the server, so Initialize fails
            // if the directory can't be reached or the container lies in no partition.
            _directoryInfo = new DirectoryInfo(connection.ConnectionString,
                                               new NetworkCredential(config["connectionUsername"], config["connectionPassword"]),
                                               config["connectionProtection"] ?? "Secure",
                                               config["clientSearchTimeout"] == null ? -1 : int.Parse(config["clientSearchTimeout"]),
                                               config["serverSearchTimeout"] == null ? -1 : int.Parse(config["serverSearchTimeout"]),
                                               false);
        }

        /// <summary>Gets the user whose userPrincipalName is <paramref name="username"/>; null when there is none.</summary>
        public override MembershipUser GetUser(string username, bool userIsOnline)
        {
            if (string.IsNullOrEmpty(username))
            {
                throw new ArgumentException("Membership_UserName_must_not_be_empty", "username");
            }

            // The name goes through the delegation provider's escaper before it is put into the
            // filter; the SID overload uses the same helper.
            return FindUser(string.Format("(&(objectClass=user)(userPrincipalName={0}))", ExtranetDelegationManagementProvider.EscapeLdapFilterValue(username)));
        }

        /// <summary>Gets the user whose SID is <paramref name="providerUserKey"/> (a SecurityIdentifier); null when there is none.</summary>
        public override MembershipUser GetUser(object providerUserKey, bool userIsOnline)
        {
            // Only a SecurityIdentifier object is accepted; a SID passed as a string or a byte
            // array is rejected here.
            var sid = providerUserKey as SecurityIdentifier;
            if (sid == null)
            {
                throw new ArgumentException("ADMembership_InvalidProviderUserKey", "providerUserKey");
            }

            // sid.Value is the S-1-... text form, which matches the string form of objectSid read
            // back in FindUser.
            return FindUser(string.Format("(&(objectClass=user)(objectSid={0}))", ExtranetDelegationManagementProvider.EscapeLdapFilterValue(sid.Value)));
        }

        private ExtranetMembershipUser FindUser(string filter)
        {
            // Rooted at the partition, not the creation container, so users anywhere in the
            // partition are found; true opens it under the process identity rather than an
            // impersonated caller.
            DirectoryEntryHolder holder = ActiveDirectoryConnectionHelper.GetDirectoryEntry(
                _directoryInfo, _directoryInfo.ADAMPartitionDN, true);
            // The finally closes the holder on every path, including the early null return and any
            // failed search.
            try
            {
                var searcher = new DirectorySearcher(holder.DirectoryEntry) { Filter = filter, SearchScope = SearchScope.Subtree };
                // Timeouts are stored in minutes; for example, a setting of 2 gives new
                // TimeSpan(0, 2, 0), two minutes.
                if (_directoryInfo.ClientSearchTimeout != (-1))
                {
                    searcher.ClientTimeout = new TimeSpan(0, _directoryInfo.ClientSearchTimeout, 0);
                }

                if (_directoryInfo.ServerSearchTimeout != (-1))
                {
                    searcher.ServerPageTimeLimit = new TimeSpan(0, _directoryInfo.ServerSearchTimeout, 0);
                }

                // FindOne keeps only the first match, so if two entries share a userPrincipalName
                // only one is returned.
                SearchResult found = searcher.FindOne();
                if (found == null)
                {
                    return null;
                }

                // The hit is re-opened by its path with the provider's own credentials and bind
                // flags, so attributes are read under the same bind as other directory work.
                using (DirectoryEntry deUser = new ClosingDirectoryEntry(found.Path, _directoryInfo.Username, _directoryInfo.Password,
                                                                       _directoryInfo.AuthenticationTypes))
                {
                    // Here the SID is kept in its string form (S-1-5-...); a directory that hands back the binary form gives bytes.
                    object sidValue = deUser.Properties["objectSid"].Value;
                    // Handles three cases: no objectSid gives null, bytes are read from offset 0,
                    // and anything else is cast to the S-1-... string.
                    SecurityIdentifier sid = sidValue == null ? null
                                             : sidValue is byte[] ? new SecurityIdentifier((byte[])sidValue, 0)
                                             : new SecurityIdentifier((string)sidValue);
                    // Stays null when the entry has no SID, so the user is built with no binary
                    // key.
                    byte[] sidBinaryForm = null;
                    if (sid != null)
                    {
                        sidBinaryForm = new byte[sid.BinaryLength];
                        sid.GetBinaryForm(sidBinaryForm, 0);
                    }

                    // The name, mail and comment come from the entry, and an absent attribute
                    // gives null through the cast. The flags and DateTime.MinValue dates are the
                    // same for every user, because none of them are read from the directory.
                    // deUser.Name is the entry's relative name, such as "CN=...".
                    return new ExtranetMembershipUser(Name, (string)deUser.Properties["userPrincipalName"].Value,
                                                      sidBinaryForm, sid,
                                                      (string)deUser.Properties["mail"].Value, null,
                                                      (string)deUser.Properties["comment"].Value,
                                                      true, false, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue,
                                                      DateTime.MinValue, DateTime.MinValue, true,
                                                      deUser.Name, (string)deUser.Properties["objectCategory"].Value);
                }
            }
            finally
            {
                holder.Close();
            }
        }

        #region Not supported

        /// <summary>
        /// Every member from here on throws, property getters included, so framework code that
        /// reads these settings through this provider throws too.
        /// </summary>
        public override string ApplicationName
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override bool EnablePasswordReset { get { throw new NotSupportedException(); } }
        public override bool EnablePasswordRetrieval { get { throw new NotSupportedException(); } }
        public override int MaxInvalidPasswordAttempts { get { throw new NotSupportedException(); } }
        public override int MinRequiredNonAlphanumericCharacters { get { throw new NotSupportedException(); } }
        public override int MinRequiredPasswordLength { get { throw new NotSupportedException(); } }
        public override int PasswordAttemptWindow { get { throw new NotSupportedException(); } }
        public override MembershipPasswordFormat PasswordFormat { get { throw new NotSupportedException(); } }
        public override string PasswordStrengthRegularExpression { get { throw new NotSupportedException(); } }
        public override bool RequiresQuestionAndAnswer { get { throw new NotSupportedException(); } }
        public override bool RequiresUniqueEmail { get { throw new NotSupportedException(); } }

        public override bool ChangePassword(string username, string oldPassword, string newPassword)
        {
            throw new NotSupportedException();
        }

        public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer)
        {
            throw new NotSupportedException();
        }

        public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status)
        {
            throw new NotSupportedException();
        }

        public override bool DeleteUser(string username, bool deleteAllRelatedData)
        {
            throw new NotSupportedException();
        }

        public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            throw new NotSupportedException();
        }

        public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            throw new NotSupportedException();
        }

        public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords)
        {
            throw new NotSupportedException();
        }

        public override int GetNumberOfUsersOnline()
        {
            throw new NotSupportedException();
        }

        public override string GetPassword(string username, string answer)
        {
            throw new NotSupportedException();
        }

        public override string GetUserNameByEmail(string email)
        {
            throw new NotSupportedException();
        }

        public override string ResetPassword(string username, string answer)
        {
            throw new NotSupportedException();
        }

        public override bool UnlockUser(string userName)
        {
            throw new NotSupportedException();
        }

        public override void UpdateUser(MembershipUser user)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Credential checks aren't offered, so a login that relies on this provider for validation
        /// fails with NotSupportedException.
        /// </summary>
        public override bool ValidateUser(string username, string password)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
