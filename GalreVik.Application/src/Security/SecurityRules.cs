/*
 * Turns a user's active roles into an effective permission set and discount ceiling, checks
 * password, PIN and username input, and builds the in-memory session from a user plus that
 * resolved view. Resolve must run before CreateSession, which copies its permissions, role names
 * and discount rather than computing them. The hasher keeps NFC card IDs only as uppercase hex
 * HMACs and makes short masked hints, both from the same normalized form so differently formatted
 * reads of one card match.
 */
using GalreVik.Domain.Common;
using GalreVik.Domain.Security;

namespace GalreVik.Application.Security;

// =====================================================================================================================
//  PURE RULES — no I/O
// =====================================================================================================================
public static class SecurityRules
{
    /// <summary>Fully-resolved view of what a user may do: permissions, discount ceiling and the active roles behind them.</summary>
    public sealed record Resolved(HashSet<string> Permissions, decimal MaxDiscountPercent, List<Role> Roles);

    /// <summary>Every role the user holds contributes its permissions (union); the discount ceiling is the highest of the roles, unless the user has an explicit per-user override.</summary>
    public static Resolved Resolve(User user, IEnumerable<Role> allRoles)
    {
        // Inactive roles and roles the user does not hold are dropped here, so they add neither
        // permissions nor discount.
        var roles = allRoles.Where(r => r.IsActive && user.RoleIds.Contains(r.Id)).ToList();
        // only permissions we actually know — a typo or a retired key in a seed/old data grants nothing
        var permissions = roles.SelectMany(r => r.Permissions).Where(Permissions.IsKnown).ToHashSet();
        // A per-user value wins even when lower than the roles' ceiling; with no active roles and
        // no override the ceiling is 0. Example: roles at 10 and 25 give 25, an override of 5
        // gives 5.
        var discount = user.MaxDiscountPercent ?? (roles.Count == 0 ? 0m : roles.Max(r => r.MaxDiscountPercent));
        // Clamping bounds stored values, so 120 becomes 100 and -5 becomes 0.
        return new(permissions, Math.Clamp(discount, 0, 100), roles);
    }

    public static void ValidatePassword(string? password, int minLength)
    {
        // The floor never drops below six: a configured minimum of 4 still needs 6 characters, and
        // that effective length is what the error reports.
        if (string.IsNullOrEmpty(password) || password.Length < Math.Max(6, minLength))
            throw new BusinessException("Err.Password.TooShort", Math.Max(6, minLength));
        // At least one letter and one digit are needed; any other characters are allowed.
        if (!password.Any(char.IsLetter) || !password.Any(char.IsDigit))
            throw new BusinessException("Err.Password.Weak");
    }

    public static void ValidatePin(string? pin)
    {
        // Only ASCII 0–9 pass, so digits from other scripts are rejected, and the length must be 4
        // to 8.
        if (string.IsNullOrEmpty(pin) || pin.Length is < 4 or > 8 || !pin.All(char.IsAsciiDigit))
            throw new BusinessException("Err.Pin.Invalid");
        // A single repeated digit such as 1111 is rejected, while sequences such as 1234 pass.
        if (pin.Distinct().Count() == 1)
            throw new BusinessException("Err.Pin.Weak");
    }

    /// <summary>Usernames need at least three characters and may contain no whitespace.</summary>
    public static void ValidateUsername(string? username)
    {
        if (string.IsNullOrWhiteSpace(username) || username.Trim().Length < 3 || username.Any(char.IsWhiteSpace))
            throw new BusinessException("Err.Username.Invalid");
    }

    /// <summary>
    /// Values are copied at sign-in, so role or discount edits made afterwards reach only sessions
    /// created later.
    /// </summary>
    public static UserSession CreateSession(User user, Resolved resolved, AuthMethod method, DateTime now) => new()
    {
        UserId = user.Id,
        Username = user.Username,
        FullName = user.FullName,
        FullNameAr = user.FullNameAr,
        Permissions = resolved.Permissions,
        RoleNamesEn = resolved.Roles.Select(r => r.NameEn).ToList(),
        RoleNamesAr = resolved.Roles.Select(r => r.NameAr).ToList(),
        MaxDiscountPercent = resolved.MaxDiscountPercent,
        LoginAt = now,
        Method = method,
        MustChangePassword = user.MustChangePassword,
    };
}

/// <summary>We store only an HMAC of a normalized NFC card UID, never the UID itself.</summary>
public sealed class NfcCardHasher(ISecretKeyStore keys)
{
    /// <summary>
    /// Fetched from the key store on the first hash and reused for the rest of this hasher's life.
    /// </summary>
    private byte[]? _key;

    public async Task<string> HashAsync(string uid)
    {
        _key ??= await keys.GetOrCreateKeyAsync("nfc-card-key");
        // Because the UID is normalized first, "04:1a:ff" and "041AFF" produce the same hash.
        return Convert.ToHexString(System.Security.Cryptography.HMACSHA256.HashData(_key, System.Text.Encoding.UTF8.GetBytes(Normalize(uid))));
    }

    /// <summary>Readers format the same UID differently ("04:1A:ff", "041AFF") — compare on the form with only ASCII letters and digits, uppercased.</summary>
    public static string Normalize(string uid) => new string(uid.Where(char.IsAsciiLetterOrDigit).ToArray()).ToUpperInvariant();

    public static string Hint(string uid)
    {
        var n = Normalize(uid);
        // A left-to-right mark keeps the hint in order inside Arabic text; 041AFF gives ••••1AFF,
        // while four characters or fewer are fully masked, so 1AFF gives ••••.
        return n.Length > 4 ? "\u200E••••" + n[^4..] : new string('•', n.Length);
    }
}
