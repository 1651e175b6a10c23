/*
 * Fits JSON files into the secrets configuration base by supplying, through the overridden
 * Provider property, a standard JSON configuration provider built from the wrapped JSON source.
 */
using Velrovik.SecretsConfigurations.Json;
using Microsoft.Extensions.Configuration.Json;

namespace Velrovik.SecretsConfigurations.Json;

public class SecretsJsonConfigureProvider : SecretsConfigureProvider<
    JsonConfigurationProvider,
    SecretsJsonConfigurationSource>
{
    /// <summary>
    /// Holds the wrapped JSON source, which the standard reader's constructor takes.
    /// </summary>
    private readonly JsonConfigurationSource _source;
    /// <summary>
    /// Stays null until Provider is first read.
    /// </summary>
    private JsonConfigurationProvider? _provider;

    public SecretsJsonConfigureProvider(SecretsJsonConfigurationSource source)
        : base(source)
    {
        _source = source.Source;
    }

    /// <summary>
    /// Built on first read and cached, so every later read returns the same instance.
    /// </summary>
    protected override JsonConfigurationProvider Provider =>
        _provider ??= new JsonConfigurationProvider(_source);
}
