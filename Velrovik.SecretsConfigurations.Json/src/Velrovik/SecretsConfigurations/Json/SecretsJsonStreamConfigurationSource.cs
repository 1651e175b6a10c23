/*
 * Creates the stream-based secrets JSON provider without applying builder defaults, since a stream
 * source has no file provider to fill in.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;

namespace Velrovik.SecretsConfigurations.Json;

public class SecretsJsonStreamConfigurationSource : SecretsConfigurationSource<JsonStreamConfigurationSource>
{
    public override IConfigurationProvider Build(IConfigurationBuilder builder)
    {
        return new SecretsJsonStreamConfigurationProvider(this);
    }
}
