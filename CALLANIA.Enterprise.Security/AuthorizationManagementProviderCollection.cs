using System;
using System.Configuration.Provider;

namespace CALLANIA.Enterprise.Security
{
    /// <summary>
    /// Represents an authorization management provider collection.
    /// </summary>
    public class AuthorizationManagementProviderCollection :
       ProviderCollection
    {
        /// <summary>
        /// Gets the <see cref="AuthorizationManagementProvider"/> with the specified name.
        /// </summary>
        /// <value>
        /// The <see cref="AuthorizationManagementProvider"/>.
        /// </value>
        public new AuthorizationManagementProvider this[string name]
        {
            get
            {
                // The cast cannot fail for entries added through Add, which only accepts this
                // provider type; an unknown name returns null from the base indexer.
                return (AuthorizationManagementProvider)base[name];
            }
        }
        /// <summary>
        /// Adds the specified provider.
        /// </summary>
        /// <param name="provider">The provider.</param>
        /// <exception cref="ArgumentNullException">provider</exception>
        /// <exception cref="ArgumentException">Invalid provider type</exception>
        public override void Add(ProviderBase provider)
        {
            if (provider == null)
                throw new ArgumentNullException("provider");

            // Rejecting other ProviderBase types here keeps the typed indexer's cast valid for
            // every stored entry.
            if (!(provider is AuthorizationManagementProvider))
                throw new ArgumentException
           ("Invalid provider type", "provider");

            base.Add(provider);
        }
    }
}
