/*
 * Stream counterpart of the file provider: it parses JSON from the supplied stream with the
 * standard stream provider, then passes the resulting Data to the source's DecryptConfiguration.
 */
using Microsoft.Extensions.Configuration.Json;
using System.IO;

namespace Velrovik.SecretsConfigurations.Json;

public partial class SecretsJsonStreamConfigurationProvider : JsonStreamConfigurationProvider
{
    private SecretsJsonStreamConfigurationSource source;

    public SecretsJsonStreamConfigurationProvider(SecretsJsonStreamConfigurationSource source) : base(source.Source)
    {
        this.source = source;
    }

    public override void Load(Stream stream)
    {
        base.Load(stream);

        source.DecryptConfiguration(Data);
    }
}
