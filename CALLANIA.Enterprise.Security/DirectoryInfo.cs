using System;
using System.Configuration.Provider;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using System.Net;
using System.Web.Security;
using SearchScope = System.DirectoryServices.SearchScope;
using CALLANIA.Enterprise.Security.Enums;

namespace CALLANIA.Enterprise.Security
{
    /// <summary>
    /// What the providers know of the directory they use: the server and container named by an
    /// "LDAP://server[:port]/containerDN" connection string, the credentials and protection to bind with,
    /// the search timeouts, and what the server's root DSE says (AD or ADAM, partition, domain and forest).
    /// </summary>
    internal sealed class DirectoryInfo
    {
        private const string LdapPrefix = "LDAP://";
        private const int DefaultPort = 389;
        private const int DefaultSslPort = 636;
        // The supportedCapabilities OID that AD DS advertises and AD LDS (ADAM) does not.
        private const string ADCapability = "1.2.840.113556.1.4.800";

        private readonly NetworkCredential credentials;
        private readonly string username;
        private readonly string password;

        internal DirectoryInfo(string connectionString, NetworkCredential credentials, string connectionProtection,
                               int clientSearchTimeout, int serverSearchTimeout, bool enablePasswordReset)
        {
            if (string.IsNullOrEmpty(connectionString)
                || !connectionString.StartsWith(LdapPrefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new ProviderException("ADMembership_OnlyLdap_supported");
            }

            int slash = connectionString.IndexOf('/', LdapPrefix.Length);
            string server = slash < 0
                                ? connectionString.Substring(LdapPrefix.Length)
                                : connectionString.Substring(LdapPrefix.Length, slash - LdapPrefix.Length);
            CreationContainerDN = slash < 0 ? null : connectionString.Substring(slash + 1);
            if (string.IsNullOrEmpty(server) || string.IsNullOrEmpty(CreationContainerDN))
            {
                throw new ProviderException("ADMembership_Container_must_be_specified");
            }

            this.credentials = credentials;
            username = (credentials != null && !string.IsNullOrEmpty(credentials.UserName)) ? credentials.UserName : null;
            password = username != null ? credentials.Password : null;
            ClientSearchTimeout = clientSearchTimeout;
            ServerSearchTimeout = serverSearchTimeout;
            EnablePasswordReset = enablePasswordReset;

            int colon = server.LastIndexOf(':');
            bool secure = string.Compare(connectionProtection, "Secure", StringComparison.Ordinal) == 0;
            ServerName = colon < 0 ? server : server.Substring(0, colon);
            Port = colon < 0 ? (secure ? DefaultSslPort : DefaultPort) : int.Parse(server.Substring(colon + 1));

            // The root DSE (the entry with the empty DN) tells AD from ADAM and lists the partitions (naming contexts).
            // It is read by a base search of the empty DN: Mono's DirectoryEntry refuses the "RootDSE" path.
            SearchResult rootDse;
            using (var root = new DirectoryEntry(GetADsPath(string.Empty), username, password, AuthenticationTypes.None))
            {
                rootDse = new DirectorySearcher(root, "(objectClass=*)",
                                                new[] { "supportedCapabilities", "namingContexts", "defaultNamingContext", "rootDomainNamingContext" },
                                                SearchScope.Base).FindOne();
            }

            DirectoryType = Contains(rootDse.Properties["supportedCapabilities"], ADCapability)
                                ? DirectoryType.AD
                                : DirectoryType.ADAM;
            ConnectionProtection = !secure
                                       ? ActiveDirectoryConnectionProtection.None
                                       : DirectoryType == DirectoryType.AD
                                             ? ActiveDirectoryConnectionProtection.SignAndSeal
                                             : ActiveDirectoryConnectionProtection.Ssl;

            // The partition holding the container is the longest naming context the container DN ends with.
            foreach (object namingContext in (System.Collections.IEnumerable)rootDse.Properties["namingContexts"] ?? new object[0])
            {
                string nc = namingContext as string;
                if (nc != null && CreationContainerDN.EndsWith(nc, StringComparison.OrdinalIgnoreCase)
                    && (ADAMPartitionDN == null || nc.Length > ADAMPartitionDN.Length))
                {
                    ADAMPartitionDN = nc;
                }
            }

            DefaultNamingContext = First(rootDse.Properties["defaultNamingContext"]);
            RootDomainNamingContext = First(rootDse.Properties["rootDomainNamingContext"]);

            if (ADAMPartitionDN == null)
            {
                throw new ProviderException("ADMembership_Container_not_in_partition");
            }

            AuthenticationTypes = GetAuthenticationTypes(ConnectionProtection,
                                                         username == null ? CredentialsType.Windows : CredentialsType.NonWindows);
        }

        internal string ServerName { get; private set; }
        internal int Port { get; private set; }
        internal DirectoryType DirectoryType { get; private set; }
        internal ActiveDirectoryConnectionProtection ConnectionProtection { get; private set; }
        internal AuthenticationTypes AuthenticationTypes { get; private set; }
        /// <summary>The partition (naming context) that holds the creation container.</summary>
        internal string ADAMPartitionDN { get; private set; }
        /// <summary>The container named by the connection string.</summary>
        internal string CreationContainerDN { get; private set; }
        /// <summary>Minutes, or -1 when not set.</summary>
        internal int ClientSearchTimeout { get; private set; }
        /// <summary>Minutes, or -1 when not set.</summary>
        internal int ServerSearchTimeout { get; private set; }
        internal bool EnablePasswordReset { get; private set; }
        internal string DefaultNamingContext { get; private set; }
        internal string RootDomainNamingContext { get; private set; }
        internal string DomainName { get; private set; }
        internal string ForestName { get; private set; }
        internal string Username { get { return username; } }
        internal string Password { get { return password; } }

        /// <summary>Builds the ADsPath of an object of this directory.</summary>
        internal string GetADsPath(string dn)
        {
            return LdapPrefix + ServerName + ":" + Port + "/" + dn;
        }

        /// <summary>
        /// The LDAP authentication for a bind with the given kind of credentials: a simple bind (Basic) for
        /// non-Windows credentials unless signing and sealing are asked for, which needs Negotiate.
        /// </summary>
        internal AuthType GetLdapAuthenticationTypes(ActiveDirectoryConnectionProtection connectionProtection,
                                                     CredentialsType type)
        {
            if (connectionProtection == ActiveDirectoryConnectionProtection.SignAndSeal || type == CredentialsType.Windows)
            {
                return AuthType.Negotiate;
            }

            return AuthType.Basic;
        }

        /// <summary>The DirectoryEntry authentication flags for the given protection and kind of credentials.</summary>
        internal AuthenticationTypes GetAuthenticationTypes(ActiveDirectoryConnectionProtection connectionProtection,
                                                            CredentialsType type)
        {
            AuthenticationTypes result = (DirectoryType == DirectoryType.ADAM && type == CredentialsType.NonWindows)
                                             ? AuthenticationTypes.None
                                             : AuthenticationTypes.Secure;
            if (connectionProtection == ActiveDirectoryConnectionProtection.Ssl)
            {
                result |= AuthenticationTypes.SecureSocketsLayer;
            }
            else if (connectionProtection == ActiveDirectoryConnectionProtection.SignAndSeal)
            {
                result |= AuthenticationTypes.Signing | AuthenticationTypes.Sealing;
            }

            return result;
        }

        /// <summary>Takes the domain and forest DNS names from the root DSE's naming contexts (AD only).</summary>
        internal void InitializeDomainAndForestName()
        {
            if (DirectoryType != DirectoryType.AD || DefaultNamingContext == null)
            {
                throw new ProviderException("ADMembership_Domain_not_found");
            }

            DomainName = DnsNameOf(DefaultNamingContext);
            ForestName = RootDomainNamingContext == null ? DomainName : DnsNameOf(RootDomainNamingContext);
        }

        /// <summary>Opens a new LDAP connection to the server and binds with the provider's credentials.</summary>
        internal LdapConnection CreateNewLdapConnection(AuthType authType)
        {
            var connection = new LdapConnection(ServerName + ":" + Port) { AuthType = authType };
            if (username != null)
            {
                connection.Credential = credentials;
            }

            connection.Bind();
            return connection;
        }

        private static string First(ResultPropertyValueCollection values)
        {
            return values != null && values.Count > 0 ? values[0] as string : null;
        }

        private static bool Contains(ResultPropertyValueCollection values, string value)
        {
            // Mono hands back null, not an empty collection, for an attribute the entry lacks.
            if (values == null)
            {
                return false;
            }

            foreach (object item in values)
            {
                if (string.Equals(item as string, value, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        private static string DnsNameOf(string dn)
        {
            var parts = new System.Collections.Generic.List<string>();
            foreach (string rdn in dn.Split(','))
            {
                string part = rdn.Trim();
                if (part.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                {
                    parts.Add(part.Substring(3));
                }
            }

            return string.Join(".", parts.ToArray());
        }
    }
}
