namespace GalreVik.Application.Security;

/// <summary>
/// A named machine secret, held in Windows Credential Manager. The password hasher (for the user
/// login), the session signing key, and the card-UID HMAC key are all <c>CredentialScope.LocalMachine</c>:
/// the database is a shared server resource, so per-user secret storage fractured the logon
/// domain — a Windows profile switch forked <c>password:hash-key:v1</c> and the shared password
/// hashes stopped verifying for the new profile.
/// </summary>
public interface ISecretKeyStore
{
    /// <summary>The existing key, or a fresh 32-byte key generated and stored under this name.</summary>
    /// <exception cref="GalreVik.Domain.Common.StorageException">Credential store unavailable.</exception>
    Task<byte[]> GetOrCreateKeyAsync(string name);
}
