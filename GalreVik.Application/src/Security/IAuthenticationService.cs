/*
 * Declares how a staff user gets into and out of a signed-in session. On first launch
 * IsSetupRequiredAsync decides between the setup wizard and the login window. After that,
 * password, PIN and card login each return a UserSession, and GetPinUsersAsync fills the PIN
 * picker. Password and PIN changes and ReauthenticateAsync act on the user who is already signed
 * in.
 */
using GalreVik.Domain.Security;

namespace GalreVik.Application.Security;

/// <summary>
/// Staff login, the login picker surface, logout, first-launch setup, and password/PIN
/// management (DATABASE §11.4, ARCHITECTURE §4.5, V12 §9). SQL is authoritative for access;
/// the UI only decides which screens to show.
/// </summary>
public interface IAuthenticationService
{
    /// <summary>True while no user exists; the shell then shows the local setup wizard instead
    /// of a login window.</summary>
    Task<bool> IsSetupRequiredAsync(CancellationToken ct = default);

    /// <summary>First-launch account creation: the first manager, its required JiT role link, and the
    /// initial PIN. Throws unless no user exists yet.</summary>
    Task CompleteSetupAsync(SetupRequest request, CancellationToken ct = default);

    /// <summary>
    /// Username and password login. The PIN and card variants return the same UserSession type.
    /// </summary>
    Task<UserSession> LoginAsync(string username, string password, CancellationToken ct = default);

    /// <summary>PIN login (V12 §9.1): verifies only the selected user's PIN hash.</summary>
    Task<UserSession> LoginWithPinAsync(Guid userId, string pin, CancellationToken ct = default);
    /// <summary>
    /// Card login takes the raw card uid string, the same kind of value
    /// INfcCardService.IdentifyAsync resolves to a user.
    /// </summary>
    Task<UserSession> LoginWithCardAsync(string uid, CancellationToken ct = default);

    /// <summary>Ends the current session; it never licenses closing the application (security addendum §2.22).</summary>
    Task LogoutAsync(CancellationToken ct = default);

    /// <summary>
    /// Takes the current password, so it applies to the signed-in user and takes no user id.
    /// </summary>
    Task ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken ct = default);

    /// <summary>An authenticated user's self-service PIN change: verify the password, set a new PIN.
    /// Per-user like the password change — no approval ceremony.</summary>
    Task ChangeOwnPinAsync(string password, string newPin, CancellationToken ct = default);

    /// <summary>Re-check the password without creating a new session (owner refund/report passwords,
    /// approval password option). Bumps no failed-login counter. True when it matches.</summary>
    Task<bool> ReauthenticateAsync(string password, CancellationToken ct = default);

    /// <summary>Enabled users with their pin-PBKDF2 material for the login picker; usernames and role
    /// names decode at this boundary. Entering no PIN fails like any other PIN guess.</summary>
    Task<List<LoginUser>> GetPinUsersAsync(CancellationToken ct = default);
}
