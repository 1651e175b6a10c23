/*
 * Creates the file-based secrets JSON provider for this source.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;

namespace Velrovik.SecretsConfigurations.Json;

public class SecretsJsonConfigurationSource : SecretsConfigurationSource<JsonConfigurationSource>
{
    public override IConfigurationProvider Build(IConfigurationBuilder builder)
    {
        // Takes defaults such as the file provider from the builder before the provider is
        // created.
        Source.EnsureDefaults(builder);
        return new SecretsJsonConfigurationProvider(this);
    }
}
