namespace Velrovik.SecretsConfigurations
{
    /// <summary>
    /// Represents source configurations that can work with secure secrets.<br/>
    /// This interface should be implemented if reading, parsing and decrypting configuration values that are stored in a secure, digital format.
    /// </summary>
    public interface ISecretsConfigurationSource : Microsoft.Extensions.Configuration.IConfigurationSource
    {
        /// <summary>
        /// Decodes the secrets value stored in a <c>string</c> to a format in which the configuration system can leverage.
        /// </summary>
        public string DecodeSecret(string value);
    }
}
