/*
 * Carries data between the user screens and the security logic: UserEdit holds form input for
 * creating or updating an account, and UserRow is a list entry with display-ready role names, lock
 * state and NFC card count.
 */
using GalreVik.Domain.Security;

namespace GalreVik.Application.Security;

/// <summary>Add/edit form payload — a new account when <see cref="Id"/> is null.</summary>
public sealed class UserEdit
{
    public Guid? Id { get; init; }
    public string Username { get; init; } = "";
    public string FullName { get; init; } = "";
    public string? FullNameAr { get; init; }
    public string? EmployeeCode { get; init; }
    public string? Phone { get; init; }
    public List<Guid> RoleIds { get; init; } = new();
    public decimal? MaxDiscountPercent { get; init; }
    public string? Password { get; init; }
    public string? Pin { get; init; }
    public bool IsActive { get; init; } = true;
    /// <summary>
    /// Unless the form clears it, an account saved through this payload is marked as needing a new
    /// password.
    /// </summary>
    public bool MustChangePassword { get; init; } = true;
}

/// <summary>A user for the list — roles rendered in both languages, lock state and the number of NFC cards.</summary>
public sealed record UserRow(User User, string RolesEn, string RolesAr, bool IsLocked, int NfcCards);
