/*
 * Holds who is signed in and on which terminal: UserSession is a snapshot of one operator's
 * identity, permissions and discount ceiling, and SessionContext keeps the current one. Signing in
 * or out replaces the snapshot and raises Changed, while setting the terminal raises nothing. Code
 * that needs an operator calls Require, which throws when nobody is signed in.
 */
using GalreVik.Domain.Common;
using GalreVik.Domain.Security;

namespace GalreVik.Application.Security;

/// <summary>The current operator, held in memory while the app runs.</summary>
public sealed class UserSession
{
    public Guid UserId { get; init; }
    public string Username { get; init; } = "";
    public string FullName { get; init; } = "";
    public string? FullNameAr { get; init; }
    /// <summary>
    /// Has matches exact keys only, because this default and the set built by the rules both use
    /// the default ordinal string comparer.
    /// </summary>
    public IReadOnlySet<string> Permissions { get; init; } = new HashSet<string>();
    public IReadOnlyList<string> RoleNamesEn { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> RoleNamesAr { get; init; } = Array.Empty<string>();
    public decimal MaxDiscountPercent { get; init; }
    public DateTime LoginAt { get; init; }
    public AuthMethod Method { get; init; }

    /// <summary>True when the account must choose a new password.</summary>
    public bool MustChangePassword { get; set; }

    /// <summary>The display name honouring the Arabic column, with a blank Arabic falling back to English.</summary>
    public string DisplayName(bool arabic) => FullName.Pick(FullNameAr, arabic);

    public bool Has(string permission) => Permissions.Contains(permission);
}

/// <summary>In-process holder of the signed-in user. Raises <see cref="Changed"/> so the UI can react (enable/disable menus, update the bar).</summary>
public sealed class SessionContext : ISessionContext
{
    public UserSession? Current { get; private set; }
    public Guid TerminalId { get; private set; }            // which terminal this PC operates as
    public string TerminalName { get; private set; } = "";

    public event EventHandler? Changed;

    public void SetTerminal(Guid id, string name) { TerminalId = id; TerminalName = name; }

    public void SignIn(UserSession session) { Current = session; Changed?.Invoke(this, EventArgs.Empty); }

    /// <summary>
    /// Terminal id and name are left as they were across sign-out.
    /// </summary>
    public void SignOut() { Current = null; Changed?.Invoke(this, EventArgs.Empty); }

    /// <summary>Throws a friendly error when nobody is signed in.</summary>
    public UserSession Require() => Current ?? throw new BusinessException("Err.NotSignedIn");
}
