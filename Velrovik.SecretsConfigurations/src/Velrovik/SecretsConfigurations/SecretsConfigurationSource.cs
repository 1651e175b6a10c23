/*
 * Wraps an inner configuration source together with an AES key and IV, and decrypts prefixed
 * values in a dictionary in place. Setup must run before DecryptConfiguration, and subclasses
 * supply Build.
 */
namespace Velrovik.SecretsConfigurations;

using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;

public abstract class SecretsConfigurationSource<TSource> : IConfigurationSource
	where TSource : IConfigurationSource, new()
{
	private TSource _source;
	public TSource Source => _source ??= new();

	public abstract IConfigurationProvider Build(IConfigurationBuilder builder);

	private byte[] _key = Array.Empty<byte>();
	private byte[] _iv = Array.Empty<byte>();

	public void Setup(string key)
	{
		// SHA-512 yields 64 bytes: the first 32 become an AES-256 key, the next 16 become the IV,
		// and the last 16 are unused. The same passphrase always gives the same pair.
		var combined = SHA512.Create().ComputeHash(Encoding.UTF8.GetBytes(key));
		_key = [.. combined.Take(32)];
		_iv = [.. combined.Skip(32).Take(16)];
	}

	public void Setup(byte[] key, byte[] iv)
	{
		// The arrays are stored as given. Aes rejects unsupported lengths only when the key is
		// applied during decryption.
		_key = key;
		_iv = iv;
	}

	private string DecodeSecret(string secret) => Utils.DecodeSecret(secret, _key, _iv);

	public void DecryptConfiguration(IDictionary<string, string> data)
	{
		Utils.DoDecodeSecrets(data, DecodeSecret);
	}
}
