/*
 * Keeps named machine keys (the NFC card HMAC key) as protected files in <Root>/keys, outside the
 * data folder. A key is created once and kept; a key file that cannot be opened is an error,
 * never a reason to make a new key, since every enrolled card hangs on it.
 */
using System.Security.Cryptography;
using GalreVik.Application.Abstractions;
using GalreVik.Application.Security;
using GalreVik.Domain.Common;

namespace GalreVik.Infrastructure.Security;

/// <summary>
/// Backups do not carry the keys, so cards are enrolled again after a restore on another PC.
/// </summary>
public sealed class ProtectedFileKeyStore(IAppPaths paths, ISecretProtector protector) : ISecretKeyStore
{
    private readonly Lock _lock = new();

    public Task<byte[]> GetOrCreateKeyAsync(string name)
    {
        var file = Path.Combine(paths.Root, "keys", name + ".key");
        lock (_lock)
        {
            if (File.Exists(file))
            {
                try { return Task.FromResult(protector.Unprotect(File.ReadAllBytes(file))); }
                catch (Exception ex) { throw new StorageException($"Credential store unavailable: the key '{name}' cannot be read.", ex); }
            }
            var key = RandomNumberGenerator.GetBytes(32);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            using (var fs = new FileStream(file, FileMode.CreateNew, FileAccess.Write)) fs.Write(protector.Protect(key));
            return Task.FromResult(key);
        }
    }
}
