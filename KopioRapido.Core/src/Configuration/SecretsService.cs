using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace KopioRapido.Core.Configuration;

/// <summary>
/// Cross-platform secrets storage in an AES-GCM encrypted file.
/// On macOS / Linux the file is restricted to the owner (0600).
/// </summary>
public class SecretsService : ISecretsService
{
    /// <summary>
    /// Path to the encrypted store, kept as a single file holding every secret.
    /// </summary>
    private readonly string _secretsFile;
    /// <summary>
    /// Random key the store is encrypted with, kept beside it and readable by the owner only.
    /// </summary>
    private readonly string _keyFile;
    /// <summary>
    /// Serialises read-modify-write cycles within this instance so concurrent SetAsync calls do not
    /// drop each other's keys.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public SecretsService(string? configDir = null)
    {
        var baseDir = configDir ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "KopioRapido");
        Directory.CreateDirectory(baseDir);
        _secretsFile = Path.Combine(baseDir, "secrets.bin");
        _keyFile = Path.Combine(baseDir, "secrets.key");
    }

    /// <summary>
    /// Rewrites the whole store on every call.
    /// </summary>
    public async Task SetAsync(string key, string value)
    {
        await _lock.WaitAsync();
        try
        {
            var store = await ReadStoreAsync();
            store[key] = value;
            await WriteStoreAsync(store);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<string?> GetAsync(string key)
    {
        await _lock.WaitAsync();
        try
        {
            var store = await ReadStoreAsync();
            return store.TryGetValue(key, out var v) ? v : null;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task RemoveAsync(string key)
    {
        await _lock.WaitAsync();
        try
        {
            var store = await ReadStoreAsync();
            // The file is rewritten only when the key existed.
            if (store.Remove(key))
            {
                await WriteStoreAsync(store);
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// A missing or undecryptable file yields an empty store, so the next write replaces it. A file
    /// that cannot be read throws, so a write never replaces secrets it could not read.
    /// </summary>
    private async Task<Dictionary<string, string>> ReadStoreAsync()
    {
        if (!File.Exists(_secretsFile)) return new Dictionary<string, string>();

        try
        {
            var raw = await File.ReadAllBytesAsync(_secretsFile);
            var plain = Decrypt(raw);
            return JsonSerializer.Deserialize<Dictionary<string, string>>(plain) ?? new Dictionary<string, string>();
        }
        catch (Exception ex) when (ex is not IOException and not UnauthorizedAccessException)
        {
            return new Dictionary<string, string>();
        }
    }

    private async Task WriteStoreAsync(Dictionary<string, string> store)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(store);
        var encrypted = Encrypt(plain);
        await File.WriteAllBytesAsync(_secretsFile, encrypted);

        // Owner-only read/write (0600) is applied after each write on non-Windows systems.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            File.SetUnixFileMode(_secretsFile, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
    }

    /// <summary>
    /// Output layout: 4-byte nonce length, 12-byte nonce, 16-byte tag, then ciphertext the same
    /// length as the input.
    /// </summary>
    private byte[] Encrypt(byte[] plain)
    {
        using var aes = new AesGcm(MachineKey());
        // A fresh random nonce per write, so one key never reuses a nonce.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        aes.Encrypt(nonce, plain, cipher, tag);

        // For a 100-byte payload the file is 4 + 12 + 16 + 100 = 132 bytes.
        var result = new byte[4 + nonce.Length + tag.Length + cipher.Length];
        BitConverter.GetBytes(nonce.Length).CopyTo(result, 0);
        nonce.CopyTo(result, 4);
        tag.CopyTo(result, 4 + nonce.Length);
        cipher.CopyTo(result, 4 + nonce.Length + tag.Length);
        return result;
    }

    /// <summary>
    /// Reads the layout written by Encrypt; a wrong tag or key makes AesGcm throw, which
    /// ReadStoreAsync turns into an empty store. A store written before the key file existed is
    /// read with the key it was written with, and the next write encrypts it with the key file's.
    /// </summary>
    private byte[] Decrypt(byte[] data)
    {
        var nonceLen = BitConverter.ToInt32(data, 0);
        var nonce = data.AsSpan(4, nonceLen).ToArray();
        var tag = data.AsSpan(4 + nonceLen, 16).ToArray();
        var cipher = data.AsSpan(4 + nonceLen + 16).ToArray();
        var plain = new byte[cipher.Length];

        using var aes = new AesGcm(MachineKey());
        try
        {
            aes.Decrypt(nonce, cipher, tag, plain);
        }
        catch (AuthenticationTagMismatchException)
        {
            using var legacy = new AesGcm(LegacyKey());
            legacy.Decrypt(nonce, cipher, tag, plain);
        }
        return plain;
    }

    private byte[] MachineKey()
    {
        if (!File.Exists(_keyFile))
        {
            File.WriteAllBytes(_keyFile, RandomNumberGenerator.GetBytes(32));
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                File.SetUnixFileMode(_keyFile, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
        }
        return File.ReadAllBytes(_keyFile);
    }

    private static byte[] LegacyKey()
    {
        var id = Environment.UserDomainName + "\\" + Environment.UserName;
        return SHA256.HashData(Encoding.UTF8.GetBytes(id));
    }
}
