/*
 * Holds staff accounts, editable roles and NFC cards as plain entities. A user reaches its roles
 * only through a list of role ids, and a card reaches its user only by UserId. Passwords, PINs and
 * card UIDs appear only as hash fields, beside display-only data such as UidHint.
 */
using GalreVik.Domain.Common;

namespace GalreVik.Domain.Security;

public sealed class User : Entity, IActivatable
{
    public string Username { get; set; } = "";
    public string FullName { get; set; } = "";
    public string? FullNameAr { get; set; }
    public string? EmployeeCode { get; set; }
    public string? Phone { get; set; }

    public string PasswordHash { get; set; } = "";
    public string? PinHash { get; set; }

    /// <summary>
    /// Plain ids with no navigation to Role. The list starts empty, and nothing here stops the same
    /// id from appearing twice.
    /// </summary>
    public List<Guid> RoleIds { get; set; } = [];
    public bool IsActive { get; set; } = true;
    public bool MustChangePassword { get; set; }

    public int FailedAttempts { get; set; }
    public DateTime? LockedUntil { get; set; }

    public DateTime? LastLoginAt { get; set; }
    public DateTime? PasswordChangedAt { get; set; }

    /// <summary>
    /// Overrides the discount-approval ceiling, which otherwise comes from
    /// the role.
    /// </summary>
    public decimal? MaxDiscountPercent { get; set; }

    public string DisplayName(bool arabic) => FullName.Pick(FullNameAr, arabic);
}

public sealed class Role : Entity, IActivatable, IBilingualName
{
    public string NameEn { get; set; } = "";
    public string NameAr { get; set; } = "";
    public string? Description { get; set; }
    public List<string> Permissions { get; set; } = [];

    public string? SystemKey { get; set; }
    /// <summary>
    /// Computed from SystemKey rather than stored. A role counts as system exactly when SystemKey
    /// is non-null, so clearing SystemKey turns a built-in role into a custom one.
    /// </summary>
    public bool IsSystem => SystemKey is not null;
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Defaults to 0, unlike the user-level override, which is null when it is not set.
    /// </summary>
    public decimal MaxDiscountPercent { get; set; }
}

/// <summary>
/// A staff NFC card. Only a hash of the UID and a short hint are stored.
/// </summary>
public sealed class NfcCard : Entity
{
    public Guid UserId { get; set; }
    /// <summary>
    /// Both UidHash and UidHint default to an empty string rather than null.
    /// </summary>
    public string UidHash { get; set; } = "";
    public string UidHint { get; set; } = "";
    public string? Label { get; set; }
    public NfcCardStatus Status { get; set; }
    public DateTime? LastUsedAt { get; set; }
    public DateTime? StatusChangedAt { get; set; }
    public Guid? StatusChangedBy { get; set; }
}
