/*
 * Marker prefix that flags a configuration value as ciphertext.
 */
namespace Velrovik.SecretsConfigurations;

public static class Constants
{
    public const string SecretsValuePrefix = "Encrypted:";
}
