/*
 * Turns a secret into a storable hash string and later checks a candidate secret against that
 * string.
 */
namespace GalreVik.Application.Abstractions;

public interface IPasswordHasher
{
    /// <summary>Format: `pbkdf2$iterations$saltB64$hashB64`.</summary>
    string Hash(string secret);
    bool Verify(string secret, string hash);
}
