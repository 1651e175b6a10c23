/*
 * AES helpers for configuration values. DecodeSecret strips the encrypted prefix, decodes the
 * Base64 and decrypts. EncodeSecret encrypts and returns Base64. DoDecodeSecrets applies a decoder
 * to every value of a dictionary, writing the results back in place.
 */
namespace Velrovik.SecretsConfigurations;

using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

public static class Utils
{

    internal static void DoDecodeSecrets(IDictionary<string, string> data, Func<string, string> decode)
    {
        foreach (var (k, v) in data)
        {
            // Null values stay as they are. With DecodeSecret as the decoder, values without the
            // prefix come back unchanged.
            if (v != null)
                data[k] = decode(v);
        }
    }

    public static string DecodeSecret(string value, byte[] key, byte[] iv)
    {
        // Unprefixed values pass through untouched, so plaintext and encrypted entries can share
        // one dictionary.
        if (!value.StartsWith(Constants.SecretsValuePrefix))
            return value;

        value = value[Constants.SecretsValuePrefix.Length..];

        using (var aes = Aes.Create())
        {
            aes.Key = key;
            aes.IV = iv;
            // Aes defaults to CBC with PKCS7 padding. StreamReader reads the decrypted bytes as
            // UTF-8 unless a byte order mark says otherwise.
            using (var decryptor = aes.CreateDecryptor())
            using (var msDecrypt = new MemoryStream(Convert.FromBase64String(value)))
            using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
            using (var srDecrypt = new StreamReader(csDecrypt))
                return srDecrypt.ReadToEnd();
        }
    }

    public static string EncodeSecret(string value, byte[] key, byte[] iv)
    {
        // The output carries no prefix, so a caller must prepend Constants.SecretsValuePrefix
        // before DecodeSecret will decrypt it.
        if (value.StartsWith(Constants.SecretsValuePrefix))
            return value;

        using (var aes = Aes.Create())
        {
            aes.Key = key;
            aes.IV = iv;
            // A read-mode CryptoStream over the plaintext yields ciphertext, which is copied whole
            // into outputStream. PKCS7 padding grows a 5-byte value to one 16-byte block and a
            // 16-byte value to 32 bytes.
            using (var encryptor = aes.CreateEncryptor())
            using (var msEncrypt = new MemoryStream(Encoding.UTF8.GetBytes(value)))
            using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Read))
            using (var outputStream = new MemoryStream())
            {
                csEncrypt.CopyTo(outputStream);
                return Convert.ToBase64String(outputStream.ToArray());
            }
        }
    }
}
