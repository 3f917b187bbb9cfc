using System.DirectoryServices;
using System.Web;

namespace CALLANIA.Enterprise.Security
{
    /// <summary>
    /// Opens directory entries of a directory described by a <see cref="DirectoryInfo"/>.
    /// </summary>
    internal static class ActiveDirectoryConnectionHelper
    {
        /// <summary>
        /// Gets the entry with the given DN, bound with the directory's credentials and authentication,
        /// in an opened holder.
        /// </summary>
        /// <param name="directoryInfo">The directory.</param>
        /// <param name="dn">The distinguished name of the entry.</param>
        /// <param name="revertImpersonation">if set to <c>true</c> the entry is opened under the process identity.</param>
        internal static DirectoryEntryHolder GetDirectoryEntry(DirectoryInfo directoryInfo, string dn, bool revertImpersonation)
        {
            var holder = new DirectoryEntryHolder(new ClosingDirectoryEntry(directoryInfo.GetADsPath(dn),
                                                                     directoryInfo.Username,
                                                                     directoryInfo.Password,
                                                                     directoryInfo.AuthenticationTypes));
            holder.Open(HttpContext.Current, revertImpersonation);
            return holder;
        }
    }

    /// <summary>
    /// A directory entry whose Dispose survives the race in Mono's LDAP client (Novell.Directory.Ldap), whose
    /// disconnect can throw NullReferenceException while its reader thread stops; the connection is closed either way.
    /// </summary>
    internal sealed class ClosingDirectoryEntry : DirectoryEntry
    {
        internal ClosingDirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationType)
            : base(path, username, password, authenticationType)
        {
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                base.Dispose(disposing);
            }
            catch (System.NullReferenceException)
            {
            }
        }
    }
}
