/*
 * Registers encrypted companion configuration sources on an IConfigurationBuilder. The file
 * overloads all lead into the Action<TSecretSource> overload, and the stream overloads go through
 * builder.Add. Each one creates a TSecretSource, fills its lazily created inner Source with a path
 * and provider or a stream, and calls Setup with either a passphrase or a raw key and IV. A file
 * source whose name carries ".secrets" before its extension is inserted right after the last
 * source with the matching plain file name, so it overrides that file; any other file source is
 * appended. AddSecretsFiles instead scans the sources already on the builder and adds an optional
 * ".secrets" sibling after each match, so it has to run after the plaintext sources.
 */
namespace Microsoft.Extensions.Configuration;

using System;
using System.Linq;
using System.IO;
using Microsoft.Extensions.FileProviders;

using Velrovik.SecretsConfigurations;

public static class SecretsConfigurationExtensions
{
    /// <summary>
    /// The file is required and not watched. A null provider lets ResolveFileProvider choose one
    /// from a rooted path.
    /// </summary>
    public static IConfigurationBuilder AddSecretsFile<TSource, TSecretSource>(this IConfigurationBuilder builder, string path, string key)
        where TSource : FileConfigurationSource, new()
        where TSecretSource : SecretsConfigurationSource<TSource>, new()
    {
        return builder.AddSecretsFile<TSource, TSecretSource>(provider: null, path, key, optional: false, reloadOnChange: false);
    }

    /// <summary>
    /// Same defaults as the passphrase overload, but the caller supplies the AES key and IV
    /// directly instead of having them derived.
    /// </summary>
    public static IConfigurationBuilder AddSecretsFile<TSource, TSecretSource>(this IConfigurationBuilder builder, string path, byte[] key, byte[] iv)
        where TSource : FileConfigurationSource, new()
        where TSecretSource : SecretsConfigurationSource<TSource>, new()
    {
        return builder.AddSecretsFile<TSource, TSecretSource>(provider: null, path, key, iv, optional: false, reloadOnChange: false);
    }

    public static IConfigurationBuilder AddSecretsFile<TSource, TSecretSource>(this IConfigurationBuilder builder, string path, string key, bool optional)
        where TSource : FileConfigurationSource, new()
        where TSecretSource : SecretsConfigurationSource<TSource>, new()
    {
        return builder.AddSecretsFile<TSource, TSecretSource>(provider: null, path, key, optional, reloadOnChange: false);
    }

    public static IConfigurationBuilder AddSecretsFile<TSource, TSecretSource>(this IConfigurationBuilder builder, string path, byte[] key, byte[] iv, bool optional)
        where TSource : FileConfigurationSource, new()
        where TSecretSource : SecretsConfigurationSource<TSource>, new()
    {
        return builder.AddSecretsFile<TSource, TSecretSource>(provider: null, path, key, iv, optional, reloadOnChange: false);
    }

    public static IConfigurationBuilder AddSecretsFile<TSource, TSecretSource>(this IConfigurationBuilder builder, string path, string key, bool optional, bool reloadOnChange)
        where TSource : FileConfigurationSource, new()
        where TSecretSource : SecretsConfigurationSource<TSource>, new()
    {
        return builder.AddSecretsFile<TSource, TSecretSource>(provider: null, path, key, optional, reloadOnChange);
    }

    public static IConfigurationBuilder AddSecretsFile<TSource, TSecretSource>(this IConfigurationBuilder builder, string path, byte[] key, byte[] iv, bool optional, bool reloadOnChange)
        where TSource : FileConfigurationSource, new()
        where TSecretSource : SecretsConfigurationSource<TSource>, new()
    {
        return builder.AddSecretsFile<TSource, TSecretSource>(provider: null, path, key, iv, optional, reloadOnChange);
    }

    /// <summary>
    /// Every file overload that takes a passphrase ends here. The lambda writes into the inner
    /// Source instance, which the Source property creates on first access and then reuses.
    /// </summary>
    public static IConfigurationBuilder AddSecretsFile<TSource, TSecretSource>(this IConfigurationBuilder builder, IFileProvider provider, string path, string key, bool optional, bool reloadOnChange)
        where TSource : FileConfigurationSource, new()
        where TSecretSource : SecretsConfigurationSource<TSource>, new()
    {
        return builder.AddSecretsFile<TSource, TSecretSource>(s =>
        {
            s.Source.FileProvider = provider;
            s.Source.Path = path;
            // Setup is called on the wrapper, not on the inner source. It hashes the passphrase
            // into the key and IV that decryption uses later.
            s.Setup(key);
            s.Source.Optional = optional;
            s.Source.ReloadOnChange = reloadOnChange;
            // This has to run last so that it sees the provider and path set above. With a null
            // provider and a rooted path, the library creates a physical provider for the nearest
            // existing directory and shortens Path to be relative to it.
            s.Source.ResolveFileProvider();
        });
    }

    public static IConfigurationBuilder AddSecretsFile<TSource, TSecretSource>(this IConfigurationBuilder builder, IFileProvider provider, string path, byte[] key, byte[] iv, bool optional, bool reloadOnChange)
        where TSource : FileConfigurationSource, new()
        where TSecretSource : SecretsConfigurationSource<TSource>, new()
    {
        return builder.AddSecretsFile<TSource, TSecretSource>(s =>
        {
            s.Source.FileProvider = provider;
            s.Source.Path = path;
            s.Setup(key, iv);
            s.Source.Optional = optional;
            s.Source.ReloadOnChange = reloadOnChange;
            s.Source.ResolveFileProvider();
        });
    }

    /// <summary>
    /// configureSource may be null. The source is configured fully before its position is chosen,
    /// because placement depends on the final Path.
    /// </summary>
    public static IConfigurationBuilder AddSecretsFile<TSource, TSecretSource>(this IConfigurationBuilder builder, Action<TSecretSource> configureSource)
        where TSource : FileConfigurationSource, new()
        where TSecretSource : SecretsConfigurationSource<TSource>, new()
    {
        var source = new TSecretSource();
        configureSource?.Invoke(source);

        if (source.Source.Path is not null)
        {
            // Example: with sources [appsettings.json, appsettings.Production.json, env vars], the
            // path "appsettings.secrets.json" maps back to "appsettings.json" at index 0, so the
            // new source is inserted at index 1, ahead of the Production file.
            var insertIndex = FindInsertIndex(builder, source.Source.Path);
            builder.Sources.Insert(insertIndex, source);
        }
        else
        {
            // No path means there is no twin to look up, so the source goes last and overrides
            // everything added before it.
            builder.Sources.Add(source);
        }

        return builder;
    }

    /// <summary>
    /// The stream overloads have no positional placement and no optional or reload flags.
    /// builder.Add constructs the TSecretSource, runs the lambda and appends the result.
    /// </summary>
    public static IConfigurationBuilder AddSecretsFile<TSource, TSecretSource>(this IConfigurationBuilder builder, Stream stream, string key)
        where TSource : StreamConfigurationSource, new()
        where TSecretSource : SecretsConfigurationSource<TSource>, new()
    {
        return builder.Add<TSecretSource>(s =>
        {
            s.Source.Stream = stream;
            s.Setup(key);
        });
    }

    public static IConfigurationBuilder AddSecretsFile<TSource, TSecretSource>(this IConfigurationBuilder builder, Stream stream, byte[] key, byte[] iv)
        where TSource : StreamConfigurationSource, new()
        where TSecretSource : SecretsConfigurationSource<TSource>, new()
    {
        return builder.Add<TSecretSource>(s =>
        {
            s.Source.Stream = stream;
            s.Setup(key, iv);
        });
    }

    /// <summary>
    /// Registers sibling <c>.secrets.&lt;ext&gt;</c> source(s) for every existing source whose path ends with <paramref name="extension"/>.
    /// Call after the corresponding plaintext sources have been added.
    /// </summary>
    /// <param name="extension">The extension of the plaintext file, including the leading dot. Only file sources ending with this extension will be considered.</param>
    public static IConfigurationBuilder AddSecretsFiles<TSource, TSecretSource>(this IConfigurationBuilder builder, string key, string extension)
        where TSource : FileConfigurationSource, new()
        where TSecretSource : SecretsConfigurationSource<TSource>, new()
    {
        return builder.AddSecretsFilesCore<TSource, TSecretSource>(extension, s => s.Setup(key));
    }

    public static IConfigurationBuilder AddSecretsFiles<TSource, TSecretSource>(this IConfigurationBuilder builder, byte[] key, byte[] iv, string extension)
        where TSource : FileConfigurationSource, new()
        where TSecretSource : SecretsConfigurationSource<TSource>, new()
    {
        return builder.AddSecretsFilesCore<TSource, TSecretSource>(extension, s => s.Setup(key, iv));
    }

    /// <summary>
    /// Each matching plain file source gets a new TSecretSource that points at
    /// "&lt;name&gt;.secrets&lt;ext&gt;". The configure callback supplies only the key material.
    /// </summary>
    private static IConfigurationBuilder AddSecretsFilesCore<TSource, TSecretSource>(this IConfigurationBuilder builder, string extension, Action<TSecretSource> configure)
        where TSource : FileConfigurationSource, new()
        where TSecretSource : SecretsConfigurationSource<TSource>, new()
    {
        // Snapshot — we're about to insert into this same list.
        foreach (var source in builder.Sources.ToArray())
        {
            // Secrets wrappers implement IConfigurationSource but do not derive from
            // FileConfigurationSource, so they fail this test and are never treated as twins.
            if (source is not FileConfigurationSource file || file.Path is null)
                continue;
            // The match ignores case, so "APPSETTINGS.JSON" matches ".json".
            if (!file.Path.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                continue;

            // e.g. "appsettings.json" -> ["appsettings", ".json"]
            var ext = Path.GetExtension(file.Path);
            // For "config/appsettings.json", ext is ".json" and withoutExt is
            // "config/appsettings", which gives the secrets path
            // "config/appsettings.secrets.json".
            var withoutExt = file.Path[..^ext.Length];
            if (withoutExt.EndsWith(".secrets", StringComparison.OrdinalIgnoreCase))
                continue; // already a secrets file, don't recurse

            var secretsPath = withoutExt + ".secrets" + ext;

            var secretsSource = new TSecretSource();
            secretsSource.Source.Path = secretsPath;
            // The sibling lies beside its twin, so the twin's provider resolves it too.
            secretsSource.Source.FileProvider = file.FileProvider;
            // Runs before Optional is set, so the forced Optional = true below holds whatever the
            // callback does.
            configure(secretsSource);

            // Always optional — a secrets file is opt-in per environment.
            secretsSource.Source.Optional = true;
            // If the twin already had a provider, this call keeps it unchanged.
            secretsSource.Source.ResolveFileProvider();

            // Insert RIGHT after the plaintext, so it overrides sources that came
            // before it but yields to sources added after (env vars, CLI args, etc.).
            var index = builder.Sources.IndexOf(source);
            builder.Sources.Insert(index + 1, secretsSource);
        }
        return builder;
    }

    /// <summary>
    /// Maps a secrets path to the plain file name it shadows, with any directory dropped. It
    /// returns null when ".secrets" does not sit right before the extension.
    /// </summary>
    private static string GetBaseFileName(string secretsPath)
    {
        // "appsettings.secrets.json" -> "appsettings.json"
        // "appsettings.secrets"      -> "appsettings"
        var file = Path.GetFileName(secretsPath);
        // A name ending in ".secrets" has no extension of its own and is kept whole, e.g.
        // "app.secrets" gives "app" as the base name.
        var ext = file.EndsWith(".secrets", StringComparison.OrdinalIgnoreCase) ? "" : Path.GetExtension(file);
        // For "settings.secrets.json", ext is ".json" and withoutExt is "settings.secrets".
        var withoutExt = string.IsNullOrEmpty(ext) ? file : file[..^ext.Length];
        // "appsettings.json" leaves "appsettings", which has no ".secrets" suffix, so the result
        // is null.
        if (!withoutExt.EndsWith(".secrets", StringComparison.OrdinalIgnoreCase))
            return null;
        // Removes the eight characters of ".secrets" and puts the extension back:
        // "settings.secrets" plus ".json" gives "settings.json".
        return withoutExt[..^".secrets".Length] + ext;
    }

    /// <summary>
    /// Returns the slot just after the matching plain file source. If the path is not a secrets
    /// path or no twin exists, it returns the end of the list.
    /// </summary>
    private static int FindInsertIndex(IConfigurationBuilder builder, string secretsPath)
    {
        var baseFileName = GetBaseFileName(secretsPath);
        if (baseFileName is null)
            return builder.Sources.Count; // not a recognizable .secrets file — append

        var sources = builder.Sources;
        // The scan runs backwards so that the last matching twin wins. If appsettings.json sits at
        // indices 0 and 3, the insert lands at index 4.
        for (var i = sources.Count - 1; i >= 0; i--)
        {
            // Only file names are compared, ignoring case, so a twin in another directory also
            // counts. A null Path yields a null name, which never equals the base name.
            if (sources[i] is FileConfigurationSource file
                && string.Equals(Path.GetFileName(file.Path), baseFileName, StringComparison.OrdinalIgnoreCase))
            {
                return i + 1;
            }
        }

        return sources.Count;
    }
}
