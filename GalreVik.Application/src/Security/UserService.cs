/*
 * Manages staff users and roles: listing, creating and editing users with their credentials, PIN
 * and lock state, and editing or deleting roles with their permission sets. Each public method
 * first checks the caller's permission through the authorization service, then reads or writes
 * through the data store. Writes run inside a store transaction that also records audit entries.
 * Every user or role save then requires at least one active user who still resolves to both
 * users.manage and roles.manage.
 */
namespace GalreVik.Application.Security;
using GalreVik.Application.Abstractions;
using GalreVik.Application.Audit;
using GalreVik.Application.Common;
using GalreVik.Domain.Common;
using GalreVik.Domain.Security;
using GalreVik.Domain.Settings;

/// <inheritdoc />
public sealed class UserService : IUserService
{
    /// <summary>
    /// Store, authorization, session, hasher, audit and settings are all injected and never
    /// replaced after construction.
    /// </summary>
    private readonly IDataStore _store;
    private readonly IAuthorizationService _authz;
    private readonly ISessionContext _session;
    private readonly IPasswordHasher _hasher;
    private readonly IAuditService _audit;
    private readonly ISettingsService _settings;

    /// <summary>Initializes a new instance of the <see cref="UserService"/> class.</summary>
    public UserService(
        IDataStore store,
        IAuthorizationService authz,
        ISessionContext session,
        IPasswordHasher hasher,
        IAuditService audit,
        ISettingsService settings)
    {
        _store = store;
        _authz = authz;
        _session = session;
        _hasher = hasher;
        _audit = audit;
        _settings = settings;
    }

    /// <inheritdoc />
    public async Task<List<UserRow>> GetUsersAsync(CancellationToken ct = default)
    {
        _authz.Demand("users.manage");

        // Users and roles are loaded in full and joined in memory, so each row's role names come
        // from one roles snapshot.
        var users = await _store.QueryAsync<User>(null, ct);
        var roles = await _store.QueryAsync<Role>(null, ct);
        // Only cards not marked lost count toward a user's card total.
        var cards = await _store.QueryAsync<NfcCard>(c => c.Status != NfcCardStatus.Removed, ct);

        // Lockout is read against local time: a LockedUntil still in the future counts as locked,
        // while a past or null value does not.
        var now = DateTime.Now;
        return users
            .OrderBy(u => u.FullName)
            .Select(u =>
            {
                // Role names follow the order of the roles list, not the user's RoleIds; ids with
                // no matching role are skipped.
                var assigned = roles.Where(r => u.RoleIds.Contains(r.Id)).ToList();
                return new UserRow(
                    User: u,
                    RolesEn: string.Join(", ", assigned.Select(r => r.NameEn)),
                    RolesAr: string.Join("، ", assigned.Select(r => r.NameAr)),
                    IsLocked: u.LockedUntil is { } until && until > now,
                    NfcCards: cards.Count(c => c.UserId == u.Id));
            })
            .ToList();
    }

    /// <inheritdoc />
    public Task<List<User>> GetActiveUsersAsync(CancellationToken ct = default)
        => _store.QueryAsync<User>(u => u.IsActive, ct);

    /// <inheritdoc />
    public async Task<User> SaveUserAsync(UserEdit edit, CancellationToken ct = default)
    {
        _authz.Demand("users.manage");

        // ---- 1. Stateless validation ----
        SecurityRules.ValidateUsername(edit.Username);
        if (string.IsNullOrWhiteSpace(edit.FullName))
            throw new BusinessException("Err.Required", ("FullName"));
        if (edit.RoleIds.Count == 0)
            throw new BusinessException("Err.User.NoRole");

        var security = _settings.Current<SecuritySettings>();
        // A new user must have a password; on an edit an empty password keeps the stored hash
        // untouched.
        if (edit.Id is null && string.IsNullOrEmpty(edit.Password))
            throw new BusinessException("Err.Required", ("Password"));
        if (!string.IsNullOrEmpty(edit.Password))
            SecurityRules.ValidatePassword(edit.Password, security.MinPasswordLength);
        if (!string.IsNullOrEmpty(edit.Pin))
            SecurityRules.ValidatePin(edit.Pin);

        return await _store.TransactAsync(async tx =>
        {
            // ---- 2. Uniqueness ----
            var username = edit.Username.Trim();
            // Usernames are compared case-insensitively after trimming; the user's own id is
            // excluded, and a new user is compared against Guid.Empty.
            if (await tx.AnyAsync<User>(u => u.Username.ToLower() == username.ToLower()
                                             && u.Id != (edit.Id ?? Guid.Empty)))
                throw new BusinessException("Err.User.Duplicate", (username));

            var roles = await tx.QueryAsync<Role>();
            // Any requested role id that is not in the stored roles fails the whole save.
            if (edit.RoleIds.Any(id => roles.All(r => r.Id != id)))
                throw new NotFoundException(nameof(Role));

            // ---- 3. Load / create ----
            var isNew = edit.Id is null;
            var user = isNew ? new User() : await tx.GetRequiredAsync<User>(edit.Id!.Value);
            var before = isNew ? null : Describe(user, roles);
            // The permission set is resolved before any field changes, so it can be compared with
            // the set after the edit.
            var permissionsBefore = isNew
                ? new HashSet<string>()
                : SecurityRules.Resolve(user, roles).Permissions;

            // ---- 4. Privilege-escalation guard ----
            // Assigning a role that grants user/role administration requires the caller to hold
            // roles.manage — otherwise someone with only users.manage could promote themselves.
            if (roles.Where(r => edit.RoleIds.Contains(r.Id) && !user.RoleIds.Contains(r.Id))
                     .Any(r => r.Permissions.Contains("roles.manage")
                               || r.Permissions.Contains("users.manage")))
                _authz.Demand("roles.manage");

            user.Username = username;
            user.FullName = edit.FullName.Trim();
            user.FullNameAr = string.IsNullOrWhiteSpace(edit.FullNameAr) ? null : edit.FullNameAr.Trim();
            user.EmployeeCode = edit.EmployeeCode?.Trim();
            user.Phone = edit.Phone?.Trim();
            user.RoleIds = [.. edit.RoleIds.Distinct()];
            // Out-of-range values are clamped, e.g. 150 becomes 100 and -5 becomes 0; null leaves
            // the user without a limit of their own, which Describe shows as "role".
            user.MaxDiscountPercent = edit.MaxDiscountPercent is { } d
                ? Math.Clamp(d, 0, 100) : null;

            // Compares with the signed-in user so a caller cannot deactivate their own account;
            // activating is always allowed.
            if (user.Id == _session.Current?.UserId && !edit.IsActive)
                throw new BusinessException("Err.User.CannotDeactivateSelf");
            user.IsActive = edit.IsActive;

            // Setting credentials on a user who already holds roles.manage requires roles.manage
            // as well, or the caller could sign in as that user and escape the guard above.
            if ((!string.IsNullOrEmpty(edit.Password) || !string.IsNullOrEmpty(edit.Pin))
                && permissionsBefore.Contains("roles.manage"))
                _authz.Demand("roles.manage");

            // MustChangePassword and PasswordChangedAt change only when a new password is
            // supplied.
            if (!string.IsNullOrEmpty(edit.Password))
            {
                user.PasswordHash = _hasher.Hash(edit.Password);
                user.MustChangePassword = edit.MustChangePassword;
                user.PasswordChangedAt = tx.Now;
            }
            if (!string.IsNullOrEmpty(edit.Pin))
                user.PinHash = _hasher.Hash(edit.Pin);

            if (isNew) tx.Insert(user); else tx.Update(user);

            // Runs after the insert or update, so saving a change that removes the last active
            // administrator's rights or deactivates them throws and the method returns no user.
            await EnsureAdministratorRemainsAsync(tx, roles);

            var permissionsAfter = SecurityRules.Resolve(user, roles).Permissions;
            await _audit.WriteAsync(tx, new AuditEntry(isNew ? "UserCreated" : "UserModified")
            {
                EntityType = nameof(User),
                EntityId = user.Id,
                EntityRef = user.Username,
                Before = before,
                After = Describe(user, roles)
                        + ((string.IsNullOrEmpty(edit.Password) | isNew) ? "" : " | password reset")
                        + (string.IsNullOrEmpty(edit.Pin) ? "" : " | PIN set"),
            });
            // New users are skipped here because their creation entry already holds the full
            // state.
            if (!isNew && !permissionsBefore.SetEquals(permissionsAfter))
                await _audit.WriteAsync(tx, new AuditEntry("PermissionChange")
                {
                    EntityType = nameof(User),
                    EntityId = user.Id,
                    EntityRef = user.Username,
                    Before = string.Join(",", permissionsBefore.Order()),
                    After = string.Join(",", permissionsAfter.Order()),
                });
            return user;
        }, ct);
    }

    /// <inheritdoc />
    public async Task ClearPinAsync(Guid userId, CancellationToken ct = default)
    {
        _authz.Demand("users.manage");
        // Only the PIN hash is cleared; password and lockout state are left as they are.
        await _store.TransactAsync(async tx =>
        {
            var user = await tx.GetRequiredAsync<User>(userId);
            user.PinHash = null;
            tx.Update(user);
            await _audit.WriteAsync(tx, new AuditEntry("UserModified")
            {
                EntityType = nameof(User), EntityId = user.Id, EntityRef = user.Username,
                Description = "PIN removed",
            });
        }, ct);
    }

    /// <inheritdoc />
    public async Task UnlockAsync(Guid userId, CancellationToken ct = default)
    {
        _authz.Demand("users.manage");
        await _store.TransactAsync(async tx =>
        {
            var user = await tx.GetRequiredAsync<User>(userId);
            // Clears both the lock time and the failure counter, so the next failed attempt counts
            // from zero.
            user.LockedUntil = null;
            user.FailedAttempts = 0;
            tx.Update(user);
            await _audit.WriteAsync(tx, new AuditEntry("UserModified")
            {
                EntityType = nameof(User), EntityId = user.Id, EntityRef = user.Username,
                Description = "unlocked",
            });
        }, ct);
    }

    /// <inheritdoc />
    public async Task<List<Role>> GetRolesAsync(CancellationToken ct = default)
    {
        // Either users.manage or roles.manage is enough to list roles.
        if (!_authz.Has("users.manage"))
            _authz.Demand("roles.manage");
        // System roles come first, then the rest by English name.
        return (await _store.QueryAsync<Role>(null, ct))
            .OrderByDescending(r => r.IsSystem)
            .ThenBy(r => r.NameEn)
            .ToList();
    }

    /// <inheritdoc />
    public async Task<Role> SaveRoleAsync(Role role, CancellationToken ct = default)
    {
        _authz.Demand("roles.manage");
        if (string.IsNullOrWhiteSpace(role.NameEn) && string.IsNullOrWhiteSpace(role.NameAr))
            throw new BusinessException("Err.Required", ("Name"));

        // Only the first unknown permission is reported, and it is checked before any data is
        // read.
        var unknown = role.Permissions.FirstOrDefault(p => !Permissions.IsKnown(p));
        if (unknown is not null)
            throw new BusinessException("Err.Role.UnknownPermission", (unknown));

        return await _store.TransactAsync(async tx =>
        {
            var all = await tx.QueryAsync<Role>();
            var nameEn = role.NameEn.Trim();
            var nameAr = role.NameAr.Trim();
            // English names clash case-insensitively and Arabic names only on an exact match; an
            // empty name clashes with nothing, so a role may have just one name.
            if (all.Any(r => r.Id != role.Id
                             && ((nameEn.Length > 0 && r.NameEn.Equals(nameEn, StringComparison.OrdinalIgnoreCase))
                                 || (nameAr.Length > 0 && r.NameAr == nameAr))))
                throw new BusinessException("Err.Role.Duplicate");

            var existing = all.FirstOrDefault(r => r.Id == role.Id);
            var isNew = existing is null;
            // An unknown id still creates a role: Guid.Empty gets a fresh id, while any other id
            // is kept as given.
            var target = existing ?? new Role
            {
                Id = role.Id == Guid.Empty ? Guid.NewGuid() : role.Id,
            };
            // For a new role this stays null, so the permission comparison below always differs
            // and a PermissionChange entry is always written.
            var before = isNew ? null : string.Join(",", target.Permissions.Order());

            // The built-in Administrator role always carries the full permission set.
            if (target.SystemKey == "administrator")
            {
                // The incoming permissions and active flag are overwritten here, so edits to the
                // administrator role can only change names, description and discount.
                role.Permissions = [.. Permissions.All];
                role.IsActive = true;
            }

            target.NameEn = nameEn;
            target.NameAr = nameAr;
            target.Description = role.Description;
            target.Permissions = [.. role.Permissions.Distinct()];
            target.MaxDiscountPercent = Math.Clamp(role.MaxDiscountPercent, 0, 100);
            // System roles stay active whatever the request says.
            target.IsActive = role.IsActive || target.IsSystem;

            if (isNew) tx.Insert(target); else tx.Update(target);

            // Swaps the stored copy of this role for the edited one, so the administrator check
            // resolves users against the new permissions.
            var remaining = all.Where(r => r.Id != target.Id).Append(target).ToList();
            await EnsureAdministratorRemainsAsync(tx, remaining);

            var after = string.Join(",", target.Permissions.Order());
            await _audit.WriteAsync(tx, new AuditEntry(isNew ? "RoleCreated" : "RoleModified")
            {
                EntityType = nameof(Role),
                EntityId = target.Id,
                EntityRef = target.NameEn,
                Description = $"max discount {target.MaxDiscountPercent}%",
            });
            if (before != after)
                await _audit.WriteAsync(tx, new AuditEntry("PermissionChange")
                {
                    EntityType = nameof(Role),
                    EntityId = target.Id,
                    EntityRef = target.NameEn,
                    Before = before,
                    After = after,
                });
            return target;
        }, ct);
    }

    /// <inheritdoc />
    public async Task DeleteRoleAsync(Guid roleId, CancellationToken ct = default)
    {
        _authz.Demand("roles.manage");
        await _store.TransactAsync(async tx =>
        {
            var role = await tx.GetRequiredAsync<Role>(roleId);
            if (role.IsSystem)
                throw new BusinessException("Err.Role.System");
            // A role still assigned to any user, active or not, cannot be deleted; reassign those
            // users first.
            if (await tx.AnyAsync<User>(u => u.RoleIds.Contains(roleId)))
                throw new BusinessException("Err.Role.InUse");
            tx.Delete(role);
            await _audit.WriteAsync(tx, new AuditEntry("RoleModified")
            {
                EntityType = nameof(Role), EntityId = role.Id,
                EntityRef = role.NameEn, Description = "deleted",
            });
        }, ct);
    }

    /// <summary>
    /// Only active users count; a user qualifies when the union of their roles' permissions holds
    /// both users.manage and roles.manage. If no such user remains, it throws.
    /// </summary>
    private static async Task EnsureAdministratorRemainsAsync(IDataTransaction tx, IReadOnlyList<Role> roles)
    {
        var users = await tx.QueryAsync<User>(u => u.IsActive);
        var anyAdmin = users.Any(u =>
        {
            var p = SecurityRules.Resolve(u, roles).Permissions;
            return p.Contains("users.manage") && p.Contains("roles.manage");
        });
        if (!anyAdmin)
            throw new BusinessException("Err.User.LastAdministrator");
    }

    /// <summary>
    /// Builds the before and after text for user audit entries: username, full name, English role
    /// names, active flag and the user's own discount limit.
    /// </summary>
    private static string Describe(User u, IReadOnlyList<Role> roles)
        => $"{u.Username} | {u.FullName} | roles: "
           + string.Join(",", roles.Where(r => u.RoleIds.Contains(r.Id)).Select(r => r.NameEn))
           + $" | active: {u.IsActive} | max discount: {u.MaxDiscountPercent?.ToString() ?? "role"}";
}
