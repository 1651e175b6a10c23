using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using Xunit;

namespace Velrovik.SecretsConfigurations.Tests;

public class SecretsConfigurationTests : IDisposable
{
    private const string Passphrase = "correct horse battery staple";
    // A passphrase's key and IV are bytes 0-31 and 32-47 of the SHA-512 of its UTF-8 bytes.
    private static readonly byte[] PassphraseHash = SHA512.HashData(Encoding.UTF8.GetBytes(Passphrase));
    private static readonly byte[] PassphraseKey = PassphraseHash[..32];
    private static readonly byte[] PassphraseIv = PassphraseHash[32..48];
    private static readonly byte[] Key = Convert.FromHexString("000102030405060708090a0b0c0d0e0f101112131415161718191a1b1c1d1e1f");
    private static readonly byte[] Iv = Convert.FromHexString("f0e0d0c0b0a090807060504030201000");

    private readonly string dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(dir, recursive: true);

    private static string Encrypt(string value, byte[] key, byte[] iv) => Constants.SecretsValuePrefix + Utils.EncodeSecret(value, key, iv);

    private static string EncryptWithPassphrase(string value) => Encrypt(value, PassphraseKey, PassphraseIv);

    private string Write(string name, string json)
    {
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, json);
        return path;
    }

    [Fact]
    public void FileWithPassphraseDecryptsEncryptedValuesAndKeepsTheRest()
    {
        var path = Write("app.json", $$"""
            {"Plain": "p", "Null": null, "Db": {"Password": "{{EncryptWithPassphrase("pw")}}"},
             "Keys": ["{{EncryptWithPassphrase("k0")}}", "k1"]}
            """);

        var config = new ConfigurationBuilder().AddSecretsJsonFile(path, Passphrase).Build();

        Assert.Equal("p", config["Plain"]);
        Assert.Null(config["Null"]);
        Assert.Equal("pw", config["Db:Password"]);
        Assert.Equal("k0", config["Keys:0"]);
        Assert.Equal("k1", config["Keys:1"]);
    }

    [Fact]
    public void FileWithKeyAndIvDecrypts()
    {
        var path = Write("app.json", $$"""{"A": "{{Encrypt("a", Key, Iv)}}"}""");

        Assert.Equal("a", new ConfigurationBuilder().AddSecretsJsonFile(path, Key, Iv).Build()["A"]);
    }

    [Fact]
    public void GivenFileProviderResolvesThePath()
    {
        Write("app.json", $$"""{"A": "{{EncryptWithPassphrase("a")}}"}""");
        using var provider = new PhysicalFileProvider(dir);

        var config = new ConfigurationBuilder()
            .AddSecretsJsonFile(provider, "app.json", Passphrase, optional: false, reloadOnChange: false)
            .Build();

        Assert.Equal("a", config["A"]);
    }

    [Fact]
    public void MissingOptionalFileIsSkippedAndMissingRequiredFileThrows()
    {
        var path = Path.Combine(dir, "missing.json");

        Assert.Empty(new ConfigurationBuilder().AddSecretsJsonFile(path, Passphrase, optional: true).Build().AsEnumerable());
        Assert.Throws<FileNotFoundException>(() => new ConfigurationBuilder().AddSecretsJsonFile(path, Passphrase).Build());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ValueThatDoesNotDecryptFailsTheLoadNamingTheFile(bool encryptedWithAnotherKey)
    {
        var value = encryptedWithAnotherKey ? Encrypt("a", Key, Iv) : Constants.SecretsValuePrefix + "not base64!";
        var path = Write("app.json", $$"""{"A": "{{value}}"}""");

        var error = Assert.Throws<InvalidDataException>(() => new ConfigurationBuilder().AddSecretsJsonFile(path, Passphrase).Build());

        Assert.Contains(path, error.Message);
    }

    [Fact]
    public void ReloadOnChangeDecryptsTheRewrittenFile()
    {
        var path = Write("app.json", $$"""{"A": "{{Encrypt("old", Key, Iv)}}"}""");
        using var config = (ConfigurationRoot)new ConfigurationBuilder()
            .AddSecretsJsonFile(path, Key, Iv, optional: false, reloadOnChange: true)
            .Build();
        Assert.Equal("old", config["A"]);

        Write("app.json", $$"""{"A": "{{Encrypt("new", Key, Iv)}}"}""");
        for (var i = 0; i < 50 && config["A"] != "new"; i++)
            Thread.Sleep(100);

        Assert.Equal("new", config["A"]);
    }

    [Theory]
    [InlineData("app.json", "app.secrets.json", "mem")]
    [InlineData("plainfile", "plainfile.secrets", "mem")]
    [InlineData("app.json", "other.json", "secret")]
    public void ConfiguredSecretsSourceLandsRightAfterItsTwinElseLast(string plainName, string secretsName, string expectedA)
    {
        Write(plainName, """{"A": "plain", "B": "plain"}""");
        Write(secretsName, $$"""{"A": "{{EncryptWithPassphrase("secret")}}", "B": "{{EncryptWithPassphrase("secret")}}"}""");

        var config = new ConfigurationBuilder()
            .SetBasePath(dir)
            .AddJsonFile(plainName)
            .AddInMemoryCollection(new Dictionary<string, string> { ["A"] = "mem" })
            .AddSecretsJsonFile(s =>
            {
                s.Source.Path = secretsName;
                s.Setup(Passphrase);
            })
            .Build();

        Assert.Equal(expectedA, config["A"]);
        Assert.Equal("secret", config["B"]);
    }

    [Fact]
    public void StreamsDecryptWithPassphraseOrKeyAndIv()
    {
        static Stream Json(string json) => new MemoryStream(Encoding.UTF8.GetBytes(json));

        var config = new ConfigurationBuilder()
            .AddSecretsJsonFile(Json($$"""{"A": "{{EncryptWithPassphrase("a")}}"}"""), Passphrase)
            .AddSecretsJsonFile(Json($$"""{"B": "{{Encrypt("b", Key, Iv)}}"}"""), Key, Iv)
            .Build();

        Assert.Equal("a", config["A"]);
        Assert.Equal("b", config["B"]);
    }

    [Fact]
    public void SecretsFilesWithPassphraseAddEachSiblingRightAfterItsJsonFile()
    {
        Write("a.json", """{"A": "plain", "B": "plain"}""");
        Write("a.secrets.json", $$"""{"A": "{{EncryptWithPassphrase("secret")}}", "B": "{{EncryptWithPassphrase("secret")}}"}""");
        Write("b.json", """{"B": "b"}"""); // b.secrets.json is missing, which is no error

        var config = new ConfigurationBuilder()
            .SetBasePath(dir)
            .AddJsonFile("a.json")
            .AddJsonFile("b.json")
            .AddSecretsJsonFiles(Passphrase)
            .Build();

        Assert.Equal("secret", config["A"]);
        Assert.Equal("b", config["B"]);
    }

    [Fact]
    public void SecretsFilesWithKeyAndIvFindTheSiblingOfAFileAddedByAbsolutePath()
    {
        var path = Write("tok.json", """{"Token": "plain"}""");
        Write("tok.secrets.json", $$"""{"Token": "{{Encrypt("secret", Key, Iv)}}"}""");

        var config = new ConfigurationBuilder().AddJsonFile(path).AddSecretsJsonFiles(Key, Iv).Build();

        Assert.Equal("secret", config["Token"]);
    }

    [Fact]
    public void EncodedSecretIsBase64WithoutPrefixAndDecodesBack()
    {
        var encoded = Utils.EncodeSecret("s3cr3t", Key, Iv);

        Assert.False(encoded.StartsWith(Constants.SecretsValuePrefix));
        Assert.NotEmpty(Convert.FromBase64String(encoded));
        Assert.Equal("s3cr3t", Utils.DecodeSecret(Constants.SecretsValuePrefix + encoded, Key, Iv));
    }

    [Fact]
    public void EncodeKeepsAPrefixedValueAndDecodeKeepsAnUnprefixedValue()
    {
        Assert.Equal("Encrypted:x", Utils.EncodeSecret("Encrypted:x", Key, Iv));
        Assert.Equal("plain", Utils.DecodeSecret("plain", Key, Iv));
    }
}
