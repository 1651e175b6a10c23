/*
 * Loads a JSON file through the standard JSON provider, then hands the parsed key-value Data to
 * the source's DecryptConfiguration.
 */
using Microsoft.Extensions.Configuration.Json;
using System.IO;

namespace Velrovik.SecretsConfigurations.Json;

public partial class SecretsJsonConfigurationProvider : JsonConfigurationProvider
{
    private SecretsJsonConfigurationSource source;

    public SecretsJsonConfigurationProvider(SecretsJsonConfigurationSource source) : base(source.Source)
    {
        this.source = source;
    }

    public override void Load(Stream stream)
    {
        base.Load(stream);

        // Runs after base.Load so that Data is already filled.
        source.DecryptConfiguration(Data);
    }
}
