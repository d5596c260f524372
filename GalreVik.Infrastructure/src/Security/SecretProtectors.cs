/*
 * Protects stored secrets (the backup password, the SMTP password, the card key). The default
 * uses Windows DPAPI for the current user; where DPAPI does not exist it falls back to AES-GCM
 * with a random key kept in a file outside the data folder, which is also what a portable copy
 * uses.
 */
using System.Security.Cryptography;
using GalreVik.Application.Abstractions;

namespace GalreVik.Infrastructure.Security;

/// <summary>
/// AES-256-GCM under a 32-byte key created in <paramref name="keyFile"/> on first use; output is
/// nonce(12) | tag(16) | cipher. Whoever holds the key file can read the secrets.
/// </summary>
public class KeyFileSecretProtector(string keyFile) : ISecretProtector
{
    private readonly Lock _lock = new();
    private byte[]? _key;

    private byte[] Key()
    {
        lock (_lock)
        {
            if (_key != null) return _key;
            if (File.Exists(keyFile)) return _key = File.ReadAllBytes(keyFile);
            var key = RandomNumberGenerator.GetBytes(32);
            Directory.CreateDirectory(Path.GetDirectoryName(keyFile)!);
            File.WriteAllBytes(keyFile, key);
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(keyFile, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            return _key = key;
        }
    }

    public byte[] Protect(byte[] data)
    {
        var output = new byte[28 + data.Length];
        RandomNumberGenerator.Fill(output.AsSpan(0, 12));
        using var aes = new AesGcm(Key(), 16);
        aes.Encrypt(output.AsSpan(0, 12), data, output.AsSpan(28), output.AsSpan(12, 16));
        return output;
    }

    /// <summary>Throws (CryptographicException) for data not protected with this key.</summary>
    public byte[] Unprotect(byte[] data)
    {
        if (data.Length < 28) throw new CryptographicException("Not a protected value.");
        var plain = new byte[data.Length - 28];
        using var aes = new AesGcm(Key(), 16);
        aes.Decrypt(data.AsSpan(0, 12), data.AsSpan(28), data.AsSpan(12, 16), plain);
        return plain;
    }
}

/// <summary>
/// The installed program's protector: DPAPI (current user) on Windows, so the secrets open only
/// for this Windows user on this PC; elsewhere <c>&lt;Root&gt;/protector.key</c>.
/// </summary>
public sealed class DefaultSecretProtector(IAppPaths paths) : ISecretProtector
{
    private static readonly byte[] Entropy = "GalreVik.SecretProtector.v1"u8.ToArray();
    private readonly KeyFileSecretProtector _file = new(Path.Combine(paths.Root, "protector.key"));

    public byte[] Protect(byte[] data) =>
        OperatingSystem.IsWindows() ? ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser) : _file.Protect(data);

    public byte[] Unprotect(byte[] data) =>
        OperatingSystem.IsWindows() ? ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser) : _file.Unprotect(data);
}
