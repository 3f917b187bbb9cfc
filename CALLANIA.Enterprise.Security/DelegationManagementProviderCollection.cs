using System;
using System.Configuration.Provider;

namespace CALLANIA.Enterprise.Security
{
    /// <summary>
    /// Represents a delegation management provider collection.
    /// </summary>
    public class DelegationManagementProviderCollection :
       ProviderCollection
    {
        /// <summary>
        /// Gets the <see cref="DelegationManagementProvider"/> with the specified name.
        /// </summary>
        /// <value>
        /// The <see cref="DelegationManagementProvider"/>.
        /// </value>
        public new DelegationManagementProvider this[string name]
        {
            get
            {
                // The cast holds because Add stores only DelegationManagementProvider instances; a
                // name not in the collection returns null.
                return (DelegationManagementProvider)base[name];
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
            // Enforcing the provider type on insert keeps every later typed lookup from throwing
            // an invalid cast.
            if (!(provider is DelegationManagementProvider))
                throw new ArgumentException
          ("Invalid provider type", "provider");
            base.Add(provider);
        }
    }
}
