/*
 * Reads a licence key: the text, with all whitespace ignored, is base64(payload) "." base64(signature),
 * the payload being the UTF-8 JSON of LicenseData and the signature ECDSA P-256 over it with SHA-256
 * (IEEE P1363, r||s). The issuing tool is not in the repository: this format is this program's reading.
 * Anything that does not verify against the public key given yields null.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace GalreVik.Infrastructure.Licensing;

public static class LicenseKey
{
    /// <summary>
    /// The key's content, or <c>null</c> for null, empty, malformed or unverifiable text; data is
    /// never returned without a verified signature.
    /// </summary>
    /// <param name="publicKeyBase64">The signer's public key, a base64 SubjectPublicKeyInfo.</param>
    public static LicenseData? Read(string? text, string publicKeyBase64)
    {
        var parts = new string((text ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).Split('.');
        if (parts.Length != 2)
            return null;
        try
        {
            var payload = Convert.FromBase64String(parts[0]);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
            return ecdsa.VerifyData(payload, Convert.FromBase64String(parts[1]), HashAlgorithmName.SHA256)
                ? JsonSerializer.Deserialize<LicenseData>(payload, JsonSerializerOptions.Web)
                : null;
        }
        catch (Exception)
        {
            // Bad base64, a key that does not import, or a payload that is not LicenseData.
            return null;
        }
    }
}
