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
            var holder = new DirectoryEntryHolder(new DirectoryEntry(directoryInfo.GetADsPath(dn),
                                                                     directoryInfo.Username,
                                                                     directoryInfo.Password,
                                                                     directoryInfo.AuthenticationTypes));
            holder.Open(HttpContext.Current, revertImpersonation);
            return holder;
        }
    }
}
