/*
 * Registers encrypted JSON configuration with an IConfigurationBuilder by pairing a JSON source
 * type with its secrets wrapper and forwarding every overload to the generic AddSecretsFile or
 * AddSecretsFiles helpers. File overloads use JsonConfigurationSource with
 * SecretsJsonConfigurationSource, and stream overloads use the stream source pair. A key is given
 * either as a string or as a byte-array key with an IV. Overloads that omit arguments pass a null
 * file provider, optional false and reloadOnChange false.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.FileProviders;
using Velrovik.SecretsConfigurations.Json;
using System;
using System.IO;

namespace Microsoft.Extensions.Configuration;

/// <summary>
/// Declared in the Microsoft.Extensions.Configuration namespace so these methods are in scope
/// wherever that namespace is already imported, with no extra using directive.
/// </summary>
public static class JsonSecretsConfigurationExtensions
{
    /// <summary>
    /// The shortest overloads make the file required and never watch it for changes; use an
    /// overload with optional or reloadOnChange to change either setting.
    /// </summary>
    public static IConfigurationBuilder AddSecretsJsonFile(this IConfigurationBuilder builder, string path, string key)
        => builder.AddSecretsFile<JsonConfigurationSource, SecretsJsonConfigurationSource>(null, path, key, false, false);

    public static IConfigurationBuilder AddSecretsJsonFile(this IConfigurationBuilder builder, string path, byte[] key, byte[] iv)
        => builder.AddSecretsFile<JsonConfigurationSource, SecretsJsonConfigurationSource>(null, path, key, iv, false, false);

    public static IConfigurationBuilder AddSecretsJsonFile(this IConfigurationBuilder builder, string path, string key, bool optional)
        => builder.AddSecretsFile<JsonConfigurationSource, SecretsJsonConfigurationSource>(null, path, key, optional, false);

    public static IConfigurationBuilder AddSecretsJsonFile(this IConfigurationBuilder builder, string path, byte[] key, byte[] iv, bool optional)
        => builder.AddSecretsFile<JsonConfigurationSource, SecretsJsonConfigurationSource>(null, path, key, iv, optional, false);

    public static IConfigurationBuilder AddSecretsJsonFile(this IConfigurationBuilder builder, string path, string key, bool optional, bool reloadOnChange)
        => builder.AddSecretsFile<JsonConfigurationSource, SecretsJsonConfigurationSource>(null, path, key, optional, reloadOnChange);

    public static IConfigurationBuilder AddSecretsJsonFile(this IConfigurationBuilder builder, string path, byte[] key, byte[] iv, bool optional, bool reloadOnChange)
        => builder.AddSecretsFile<JsonConfigurationSource, SecretsJsonConfigurationSource>(null, path, key, iv, optional, reloadOnChange);

    /// <summary>
    /// Only these two overloads take a file provider; the others pass null, and Build later takes
    /// defaults such as the file provider from the builder.
    /// </summary>
    public static IConfigurationBuilder AddSecretsJsonFile(this IConfigurationBuilder builder, IFileProvider provider, string path, string key, bool optional, bool reloadOnChange)
        => builder.AddSecretsFile<JsonConfigurationSource, SecretsJsonConfigurationSource>(provider, path, key, optional, reloadOnChange);

    public static IConfigurationBuilder AddSecretsJsonFile(this IConfigurationBuilder builder, IFileProvider provider, string path, byte[] key, byte[] iv, bool optional, bool reloadOnChange)
        => builder.AddSecretsFile<JsonConfigurationSource, SecretsJsonConfigurationSource>(provider, path, key, iv, optional, reloadOnChange);

    /// <summary>
    /// Lets the caller set the source's properties directly instead of through fixed parameters.
    /// </summary>
    public static IConfigurationBuilder AddSecretsJsonFile(this IConfigurationBuilder builder, Action<SecretsJsonConfigurationSource> configureSource)
        => builder.AddSecretsFile<JsonConfigurationSource, SecretsJsonConfigurationSource>(configureSource);

    /// <summary>
    /// Stream overloads take no optional or reload flags and use the stream source pair instead of
    /// the file pair.
    /// </summary>
    public static IConfigurationBuilder AddSecretsJsonFile(this IConfigurationBuilder builder, Stream stream, string key)
        => builder.AddSecretsFile<JsonStreamConfigurationSource, SecretsJsonStreamConfigurationSource>(stream, key);

    public static IConfigurationBuilder AddSecretsJsonFile(this IConfigurationBuilder builder, Stream stream, byte[] key, byte[] iv)
        => builder.AddSecretsFile<JsonStreamConfigurationSource, SecretsJsonStreamConfigurationSource>(stream, key, iv);

    /// <summary>
    /// Takes no path; the helper receives ".json" as its extension argument alongside the key.
    /// </summary>
    public static IConfigurationBuilder AddSecretsJsonFiles(this IConfigurationBuilder builder, string key)
        => builder.AddSecretsFiles<JsonConfigurationSource, SecretsJsonConfigurationSource>(key, ".json");

    public static IConfigurationBuilder AddSecretsJsonFiles(this IConfigurationBuilder builder, byte[] key, byte[] iv)
        => builder.AddSecretsFiles<JsonConfigurationSource, SecretsJsonConfigurationSource>(key, iv, ".json");
}
