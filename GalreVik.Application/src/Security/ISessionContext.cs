/*
 * Holds the current user and terminal. SetTerminal, SignIn and SignOut change them, and the
 * Changed event lets listeners react.
 */
namespace GalreVik.Application.Security;

/// <summary>
/// The single source of identity for workflow services. Owned by the UI shell (one signed-in
/// staff user at a time, V12 §2-3 — security addendum §3.1); it is the one place a
/// <see cref="UserSession"/> is kept, so role and permission questions always read the same,
/// re-primed data.
/// </summary>
public interface ISessionContext
{
    /// <summary>
    /// Null while nobody is signed in. Require() is the alternative that throws.
    /// </summary>
    UserSession? Current { get; }
    Guid TerminalId { get; }
    string? TerminalName { get; }

    event EventHandler? Changed;

    void SetTerminal(Guid id, string name);
    void SignIn(UserSession session);
    void SignOut();

    /// <summary>The session, or an authentication error when nobody is signed in.</summary>
    UserSession Require();
}
