// Stand-in for System.DirectoryServices.Protocols' LdapConnection and AuthType (Mono's LdapConnection throws
// NotImplementedException in its constructor). Only what DirectoryInfo calls: a connection to "host:port",
// its Credential and AuthType, Bind (a simple bind over Novell.Directory.Ldap, which ships with Mono) and Dispose.
using System;
using System.Net;

namespace System.DirectoryServices.Protocols
{
    public enum AuthType
    {
        Anonymous = 0,
        Basic = 1,
        Negotiate = 2,
        Ntlm = 3,
        Digest = 4,
        Sicily = 5,
        Dpa = 6,
        Msn = 7,
        External = 8,
        Kerberos = 9
    }

    public class LdapConnection : IDisposable
    {
        private readonly string host;
        private readonly int port = 389;
        private Novell.Directory.Ldap.LdapConnection connection;

        /// <param name="server">"host" or "host:port".</param>
        public LdapConnection(string server)
        {
            if (string.IsNullOrEmpty(server))
                throw new ArgumentNullException("server");
            int colon = server.LastIndexOf(':');
            host = colon < 0 ? server : server.Substring(0, colon);
            if (colon >= 0)
                port = int.Parse(server.Substring(colon + 1));
            AuthType = AuthType.Negotiate;
        }

        public NetworkCredential Credential { private get; set; }

        public AuthType AuthType { get; set; }

        /// <summary>Connects and binds with Credential: Anonymous binds with no name; Basic (and, here, every
        /// other type) is a simple bind with the user name as a DN.</summary>
        public void Bind()
        {
            if (connection == null)
            {
                connection = new Novell.Directory.Ldap.LdapConnection();
                connection.Connect(host, port);
            }
            // A refused bind throws Novell.Directory.Ldap.LdapException (e.g. ResultCode 49, Invalid Credentials).
            if (AuthType == AuthType.Anonymous || Credential == null)
                connection.Bind(Novell.Directory.Ldap.LdapConnection.Ldap_V3, null, (string)null);
            else
                connection.Bind(Novell.Directory.Ldap.LdapConnection.Ldap_V3, Credential.UserName, Credential.Password);
        }

        public void Dispose()
        {
            if (connection != null && connection.Connected)
                connection.Disconnect();
            connection = null;
        }
    }
}
