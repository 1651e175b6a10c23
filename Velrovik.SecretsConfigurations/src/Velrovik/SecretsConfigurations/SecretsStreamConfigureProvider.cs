/*
 * Abstract base for stream-fed configuration providers whose source can also decode secret values;
 * the constructor hands the source to the base class, and derived classes supply Provider.
 */
using Microsoft.Extensions.Configuration;

namespace Velrovik.SecretsConfigurations
{
    public abstract class SecretsStreamConfigureProvider<TProvider, TSource> : StreamConfigurationProvider
                                        where TProvider : StreamConfigurationProvider
                                        where TSource   : StreamConfigurationSource, ISecretsConfigurationSource
    {
        #region Class Attributes.
        /// <summary>
        /// Typed as TSource so both the stream source members and DecodeSecret can be reached.
        /// </summary>
        private TSource         source;
        #endregion
        #region Class Properties.
        protected abstract TProvider Provider { get; }
        #endregion

        protected SecretsStreamConfigureProvider(TSource source) : base(source)
        {
            this.source = source;
        }
    }
}
