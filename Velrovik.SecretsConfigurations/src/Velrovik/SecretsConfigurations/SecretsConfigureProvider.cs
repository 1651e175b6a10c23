using Microsoft.Extensions.Configuration;
using System.Security.Cryptography;

namespace Velrovik.SecretsConfigurations
{
    /// <summary>
    /// Base-class implementation of <see cref="FileConfigurationProvider"/> that works with <see cref="ISecretsConfigurationSource"/>
    /// </summary>
    /// <typeparam name="TProvider">The provider being worked with</typeparam>
    /// <typeparam name="TSource">The implementation of <see cref="FileConfigurationSource"/></typeparam>
    public abstract class SecretsConfigureProvider<TProvider, TSource> : FileConfigurationProvider
                                    where TProvider : FileConfigurationProvider
                                    where TSource   : FileConfigurationSource, ISecretsConfigurationSource
    {
        #region Class Attributes.
        /// <summary>
        /// Kept as TSource, unlike the base Source property, so both the file settings and
        /// DecodeSecret stay reachable without a cast.
        /// </summary>
        private TSource        source;
        #endregion
        #region Class Properties.
        protected abstract TProvider Provider { get; }
        #endregion

        /// <summary>
        /// The base constructor receives the same instance, so the base class and this field always
        /// refer to one source.
        /// </summary>
        protected SecretsConfigureProvider(TSource source) : base(source)
        {
            this.source = source;
        }
    }
}
