/*
 * Encrypts and decrypts backup bytes with a password. Encrypt derives a 32-byte key from the
 * password and a fresh random salt, then seals the data under a fresh nonce with the magic bytes
 * as associated data. It writes magic, salt, nonce, tag and ciphertext in that order. Decrypt
 * reads the same layout back, rederives the key and lets the GCM tag check reject a wrong password
 * or altered bytes.
 */
using System.Security.Cryptography;
using System.Text;
using GalreVik.Domain.Common;

namespace GalreVik.Infrastructure.Backup;

/// <summary>
/// Password-encrypted backup bundles (<c>.agvb</c>): a payload sealed with AES-256-GCM whose
/// key comes from PBKDF2-SHA256 over the operator's password. The header carries only the
/// magic, salt, nonce and tag.
/// </summary>
public static class BackupCrypto
{
    /// <summary>File extension of encrypted bundles.</summary>
    public const string Extension = ".agvb";

    private static readonly byte[] Magic = "AGVB1"u8.ToArray();
    private const int SaltSize = 16, NonceSize = 12, TagSize = 16, Iterations = 210_000;

    /// <summary>Heuristic: extension says encrypted (the reader gives a proper password error afterwards).</summary>
    public static bool IsEncrypted(string path) => path.EndsWith(Extension, StringComparison.OrdinalIgnoreCase);

    /// <summary>Seals <paramref name="plain"/> with a key derived from <paramref name="password"/>.</summary>
    public static byte[] Encrypt(byte[] plain, string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var key = DeriveKey(password, salt);
        var cipher = new byte[plain.Length];
        var tag = new byte[TagSize];
        // Passing Magic as associated data binds it to the tag, so decryption fails if the magic
        // does not match. GCM adds no padding, so cipher is exactly as long as plain.
        using (var gcm = new AesGcm(key, TagSize)) gcm.Encrypt(nonce, plain, cipher, tag, Magic);
        CryptographicOperations.ZeroMemory(key);
        var result = new List<byte>();
        result.AddRange(Magic); result.AddRange(salt); result.AddRange(nonce); result.AddRange(tag); result.AddRange(cipher);
        return result.ToArray();
    }

    /// <summary>Unseals an <c>.agvb</c> payload; a wrong password (or tampered data) is reported as <c>Err.Backup.WrongPassword</c>.</summary>
    public static byte[] Decrypt(byte[] data, string password)
    {
        // The header is 5 + 16 + 12 + 16 = 49 bytes. A bundle of exactly 49 bytes holds an empty
        // payload and decrypts to an empty array.
        var header = Magic.Length + SaltSize + NonceSize + TagSize;
        if (data.Length < header || !data.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new BusinessException("Err.Backup.Invalid");

        var span = data.AsSpan();
        var salt = span.Slice(Magic.Length, SaltSize);
        var nonce = span.Slice(Magic.Length + SaltSize, NonceSize);
        var tag = span.Slice(Magic.Length + SaltSize + NonceSize, TagSize);
        var cipher = span.Slice(header);
        var key = DeriveKey(password, salt.ToArray());
        var plain = new byte[cipher.Length];
        try
        {
            using var gcm = new AesGcm(key, TagSize);
            gcm.Decrypt(nonce, cipher, tag, plain, Magic);
            return plain;
        }
        catch (CryptographicException)
        {
            // A wrong password and tampered bytes both fail the tag check and are reported the
            // same way.
            throw new BusinessException("Err.Backup.WrongPassword");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    private static byte[] DeriveKey(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, Iterations, HashAlgorithmName.SHA256, 32);
}
