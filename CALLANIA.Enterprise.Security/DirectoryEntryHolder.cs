using System.Web;
using System.DirectoryServices;
using System.Web.SessionState;
using System.Security.AccessControl;
using System.Web.Configuration;
using System.Security.Claims;

namespace CALLANIA.Enterprise.Security
{
    /// <summary>
    /// Provides an object lifetime manager for the directory entry, tracking whether the entry is open.
    /// The entry is disposed when the holder is closed.
    /// </summary>
    internal sealed class DirectoryEntryHolder
    {
        private readonly DirectoryEntry entry;
        /// <summary>
        /// False until Open is called; Close acts only when this is true, so repeated Close calls
        /// dispose the entry once.
        /// </summary>
        private bool opened;

        /// <summary>
        /// Initializes a new instance of the <see cref="DirectoryEntryHolder"/> class.
        /// </summary>
        /// <param name="entry">The entry.</param>
        internal DirectoryEntryHolder(DirectoryEntry entry)
        {
            this.entry = entry;
        }

        internal DirectoryEntry DirectoryEntry
        {
            get
            {
                return entry;
            }
        }

        /// <summary>
        /// Closes this instance.
        /// </summary>
        internal void Close()
        {
            // Guarding on opened means a holder that was never opened keeps its entry undisposed
            // after Close.
            if (opened)
            {
                // Dispose runs before impersonation is restored, so the entry is released under
                // the identity that opened it.
                entry.Dispose();
                RestoreImpersonation();
                // Reset last so a second Close does not dispose the entry again.
                opened = false;
            }
        }

        /// <summary>
        /// Opens this instance.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="revertImpersonate">if set to <c>true</c> [revert impersonate].</param>
        internal void Open(HttpContext context, bool revertImpersonate)
        {
            // Open is idempotent: a second call while already open changes nothing.
            if (!opened)
            {
                opened = true;
            }
        }
        /// <summary>
        /// Restores the impersonation.
        /// </summary>
        internal void RestoreImpersonation()
        {
        }
    }
}
