/*
 * Declares the user and role admin screens. Users are listed and saved through UserEdit, where a
 * null Id means create. PINs and lockouts are cleared per user. Roles are listed, saved with
 * their permission sets, or deactivated. Storage enforces most structural rules, so a save can
 * fail with an AppException even when the request looks complete.
 */
using GalreVik.Domain.Security;

namespace GalreVik.Application.Security;

/// <summary>
/// User and role administration (DATABASE §11.4, security addendum §6): account creation (manager
/// first, backup-manager second), credential resets, PIN management,
/// lockout clearing, roles with their permissions, and the JiT union editor. Structural controls
/// come from storage triggers and composition-check failures; domain failures are
/// <see cref="GalreVik.Domain.Common.BusinessException"/>.
/// </summary>
public interface IUserService
{
    /// <summary>
    /// Returns UserRow admin rows. GetActiveUsersAsync returns domain User objects for enabled
    /// users only.
    /// </summary>
    Task<List<UserRow>> GetUsersAsync(CancellationToken ct = default);

    /// <summary>Enabled user IDs whose display names decode at the query boundary.</summary>
    Task<List<GalreVik.Domain.Security.User>> GetActiveUsersAsync(CancellationToken ct = default);

    /// <summary>
    /// Create (<see cref="UserEdit.Id"/>=null) or replace a user's profile and JiT union.
    /// Stale protection, bootstrap-manager and resource-floor eligibility are enforced by the
    /// procedure before profile/role/audit writes. Roles are named and IsActive-filtered.
    /// </summary>
    Task<GalreVik.Domain.Security.User> SaveUserAsync(UserEdit edit, CancellationToken ct = default);

    /// <summary>Clear a staff user's PIN (forgot-PIN path; staff authenticate with password + PIN).</summary>
    Task ClearPinAsync(Guid userId, CancellationToken ct = default);

    /// <summary>Clear the failed-login counter and lockout immediately.</summary>
    Task UnlockAsync(Guid userId, CancellationToken ct = default);

    /// <summary>All roles with their permission keys (alphabetical display order).</summary>
    Task<List<Role>> GetRolesAsync(CancellationToken ct = default);

    /// <summary>Replace a role's permission set. Reserved built-ins and control-permission custody are
    /// enforced by storage; an explainable changed source re-primes affected sessions.</summary>
    Task<Role> SaveRoleAsync(Role role, CancellationToken ct = default);

    /// <summary>Deactivate a role. Storage enforces the reserved-built-in refusal and removes JiT access.</summary>
    Task DeleteRoleAsync(Guid roleId, CancellationToken ct = default);
}
