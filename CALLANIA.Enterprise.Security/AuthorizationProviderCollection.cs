using System;
using System.Configuration.Provider;

namespace CALLANIA.Enterprise.Security
{
    /// <summary>
    /// Represents an authorization provider collection.
    /// </summary>
    public class AuthorizationProviderCollection :
       ProviderCollection
    {
        /// <summary>
        /// Gets the <see cref="AuthorizationProvider"/> with the specified name.
        /// </summary>
        /// <value>
        /// The <see cref="AuthorizationProvider"/>.
        /// </value>
        public new AuthorizationProvider this[string name]
        {
            get
            {
                // Safe cast only because Add admits AuthorizationProvider instances alone; a
                // missing name yields null from the base collection.
                return (AuthorizationProvider)base[name];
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

            // This type check is what guarantees the indexer's cast; removing it would let a wrong
            // provider fail later at lookup time.
            if (!(provider is AuthorizationProvider))
                throw new ArgumentException
           ("Invalid provider type", "provider");

            base.Add(provider);
        }
    }
}
