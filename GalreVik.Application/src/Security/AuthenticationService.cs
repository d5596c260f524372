/*
 * Implements every staff sign-in path on top of one shared step, CompleteLoginAsync. Password, PIN
 * and NFC logins each find the user and check the credential inside a store transaction, then hand
 * the result to that step. It applies lockout, the failure counter, the inactive check, auditing
 * and session sign-in. First-run setup creates the administrator and the restaurant settings in
 * one transaction, and only while no user exists. Password and PIN changes, re-checking a
 * password, and logout all work on the user in the current session, so a prior sign-in is
 * required.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Application.Audit;
using GalreVik.Application.Common;
using GalreVik.Domain.Common;
using GalreVik.Domain.Security;
using GalreVik.Domain.Settings;

namespace GalreVik.Application.Security;

/// <summary>
///     Login (username + password, optional PIN login, NFC), logout, first-run setup and password/PIN
///     changes. Failures are counted on the user, which locks after the configured number of attempts.
/// </summary>
public sealed class AuthenticationService : IAuthenticationService
{
    private readonly IDataStore store;
    private readonly ISessionContext session;
    private readonly IPasswordHasher hasher;
    private readonly IAuditService audit;
    private readonly ISettingsService settings;
    private readonly NfcCardHasher cardHasher;
    private readonly ISeedService seed;
    private readonly IClock clock;
    private readonly IAppLogger log;

    public AuthenticationService(IDataStore store, ISessionContext session, IPasswordHasher hasher,
        IAuditService audit, ISettingsService settings, NfcCardHasher cardHasher,
        ISeedService seed, IClock clock, IAppLogger log)
    {
        this.store = store;
        this.session = session;
        this.hasher = hasher;
        this.audit = audit;
        this.settings = settings;
        this.cardHasher = cardHasher;
        this.seed = seed;
        this.clock = clock;
        this.log = log;
    }

    /// <summary>
    /// Counts every user, inactive ones included, so setup stays unavailable once any account
    /// exists.
    /// </summary>
    public async Task<bool> IsSetupRequiredAsync(CancellationToken ct = default)
        => await store.CountAsync<User>(null, ct) == 0;

    public async Task CompleteSetupAsync(SetupRequest request, CancellationToken ct = default)
    {
        // All input checks run before the transaction opens, so invalid requests never touch the
        // store.
        SecurityRules.ValidateUsername(request.AdminUsername);
        if (string.IsNullOrWhiteSpace(request.AdminFullName))
            throw new BusinessException("Err.Required", "FullName");
        // Only one of the two restaurant names is required; a missing one is saved as an empty
        // string below.
        if (string.IsNullOrWhiteSpace(request.RestaurantNameEn) && string.IsNullOrWhiteSpace(request.RestaurantNameAr))
            throw new BusinessException("Err.Required", "RestaurantName");

        SecurityRules.ValidatePassword(request.Password, settings.Current<SecuritySettings>().MinPasswordLength);
        if (!string.IsNullOrEmpty(request.Pin)) SecurityRules.ValidatePin(request.Pin);

        await store.TransactAsync(async tx =>
        {
            // Re-checked inside the transaction, so a second setup that passed
            // IsSetupRequiredAsync earlier still fails instead of creating another administrator.
            if (await tx.AnyAsync<User>(_ => true)) throw new BusinessException("Err.Setup.AlreadyDone");

            var roles = await seed.SeedAsync(tx);
            var admin = new User
            {
                Username = request.AdminUsername.Trim(),
                FullName = request.AdminFullName.Trim(),
                PasswordHash = hasher.Hash(request.Password),
                PinHash = string.IsNullOrEmpty(request.Pin) ? null : hasher.Hash(request.Pin),
                RoleIds = [roles.First(r => r.SystemKey == "administrator").Id],
                PasswordChangedAt = tx.Now
            };
            tx.Insert(admin);

            var profile = settings.Copy<RestaurantProfile>();
            profile.NameEn = request.RestaurantNameEn?.Trim() ?? "";
            profile.NameAr = request.RestaurantNameAr?.Trim() ?? "";
            await settings.SaveAsync(tx, profile);

            var appearance = settings.Copy<AppearanceSettings>();
            // Any value other than exactly "en", including null, falls back to "ar".
            appearance.Language = request.Language == "en" ? "en" : "ar";
            await settings.SaveAsync(tx, appearance);

            await audit.WriteAsync(tx, new AuditEntry("FirstRunSetup")
            {
                UserId = admin.Id, UserName = admin.Username, EntityType = nameof(User), EntityId = admin.Id,
                EntityRef = admin.Username
            });
        }, ct);

        log.Info("First-run setup completed", null);
    }

    public async Task<UserSession> LoginAsync(string username, string password, CancellationToken ct = default)
    {
        var name = username?.Trim() ?? "";
        return await store.TransactAsync(async tx =>
        {
            // Usernames match case-insensitively, so "Admin" finds "admin"; if several match, the
            // first returned is used.
            var user = (await tx.QueryAsync<User>(u => u.Username.ToLower() == name.ToLower()))
                .FirstOrDefault();
            if (user == null)
            {
                // An unknown name is audited without a UserId and gives the same error as a wrong
                // password. It does not reveal whether the account exists, and no failure counter
                // is touched.
                await audit.WriteAsync(tx, new AuditEntry("LoginFailed") { UserName = name, Description = "unknown user" });
                throw new CommitThenThrow(new BusinessException("Err.Login.Invalid"));
            }

            // A null password is verified as an empty string, so it fails like any wrong password
            // and still counts toward lockout.
            var valid = hasher.Verify(password ?? "", user.PasswordHash);
            return await CompleteLoginAsync(tx, user, valid, AuthMethod.Password);
        }, ct);
    }

    public async Task<UserSession> LoginWithPinAsync(Guid userId, string pin, CancellationToken ct = default)
    {
        var security = settings.Current<SecuritySettings>();
        if (!security.AllowPinLogin) throw new BusinessException("Err.Login.PinDisabled");

        return await store.TransactAsync(async tx =>
        {
            // An unknown user id throws directly, without an audit entry or failure count.
            var user = await tx.GetAsync<User>(userId) ?? throw new BusinessException("Err.Login.Invalid");
            // A user with no PIN set always fails here, and that failure counts toward lockout
            // like a wrong PIN.
            var valid = user.PinHash != null && hasher.Verify(pin ?? "", user.PinHash);
            return await CompleteLoginAsync(tx, user, valid, AuthMethod.Pin);
        }, ct);
    }

    public async Task<UserSession> LoginWithCardAsync(string uid, CancellationToken ct = default)
    {
        var security = settings.Current<SecuritySettings>();
        if (!security.AllowNfcLogin) throw new BusinessException("Err.Login.NfcDisabled");

        // The card UID is hashed before the transaction, and only the hash is compared. The
        // failure audit keeps just NfcCardHasher.Hint(uid).
        var hash = await cardHasher.HashAsync(uid);
        return await store.TransactAsync(async tx =>
        {
            // Cards whose status is not Active are treated as unknown.
            var card = (await tx.QueryAsync<NfcCard>(c => c.UidHash == hash && c.Status == NfcCardStatus.Active))
                .FirstOrDefault();
            if (card == null)
            {
                await audit.WriteAsync(tx, new AuditEntry("LoginFailed")
                { Description = "unknown NFC card " + NfcCardHasher.Hint(uid) });
                throw new CommitThenThrow(new BusinessException("Err.Nfc.UnknownCard"));
            }

            var user = await tx.GetAsync<User>(card.UserId) ?? throw new BusinessException("Err.Nfc.UnknownCard");
            card.LastUsedAt = tx.Now;
            tx.Update(card);
            // The card alone counts as a valid credential. The lockout and inactive checks in
            // CompleteLoginAsync still apply.
            return await CompleteLoginAsync(tx, user, credentialsValid: true, AuthMethod.Nfc);
        }, ct);
    }

    private async Task<UserSession> CompleteLoginAsync(IDataTransaction tx, User user, bool credentialsValid, AuthMethod method)
    {
        var security = settings.Current<SecuritySettings>();

        // The lock is checked before the credential, so even a correct password fails while
        // locked, and attempts made during the lock do not raise the counter. Example: 4 min 10 s
        // left rounds up to 5 minutes, and 20 s left shows as 1.
        if (user.LockedUntil is { } until && until > tx.Now)
        {
            await audit.WriteAsync(tx, new AuditEntry("LoginFailed")
            {
                UserId = user.Id, UserName = user.Username, Description = "locked"
            });
            var minutes = Math.Max(1, (int)Math.Ceiling((until - tx.Now).TotalMinutes));
            // This failure, like every one that first writes an audit entry or counter update, is
            // raised through CommitThenThrow rather than a bare BusinessException.
            throw new CommitThenThrow(new BusinessException("Err.Login.Locked", minutes));
        }

        if (!credentialsValid)
        {
            user.FailedAttempts++;
            // A threshold of 0 or less disables locking. Example: with a threshold of 5, the fifth
            // straight failure locks the account for LockoutMinutes (at least 1) and resets the
            // counter to 0.
            var lockedNow = security.LockoutThreshold > 0 && user.FailedAttempts >= security.LockoutThreshold;
            if (lockedNow)
            {
                user.LockedUntil = tx.Now.AddMinutes(Math.Max(1, security.LockoutMinutes));
                user.FailedAttempts = 0;
            }
            tx.Update(user);
            await audit.WriteAsync(tx, new AuditEntry(lockedNow ? "AccountLocked" : "LoginFailed")
            {
                UserId = user.Id, UserName = user.Username, Description = method.ToString()
            });
            throw new CommitThenThrow(new BusinessException(lockedNow ? "Err.Login.Locked" : "Err.Login.Invalid",
                security.LockoutMinutes));
        }

        // The inactive check comes after the credential check, so wrong guesses against a
        // deactivated account still raise its failure counter.
        if (!user.IsActive)
        {
            await audit.WriteAsync(tx, new AuditEntry("LoginFailed")
            {
                UserId = user.Id, UserName = user.Username, Description = "inactive"
            });
            throw new CommitThenThrow(new BusinessException("Err.Login.Inactive"));
        }

        // All roles are loaded so SecurityRules.Resolve can work out the user's permissions from
        // RoleIds.
        var roles = await tx.QueryAsync<Role>(null);
        var resolved = SecurityRules.Resolve(user, roles);

        // A successful login clears both the counter and any expired lock.
        user.FailedAttempts = 0;
        user.LockedUntil = null;
        user.LastLoginAt = tx.Now;
        tx.Update(user);

        await audit.WriteAsync(tx, new AuditEntry("Login")
        {
            UserId = user.Id, UserName = user.Username, Description = method.ToString()
        });

        // The session is stamped with clock.Now, while the stored LastLoginAt uses the
        // transaction's tx.Now.
        var userSession = SecurityRules.CreateSession(user, resolved, method, clock.Now);
        session.SignIn(userSession);
        log.Info("User signed in", new { user.Username, Method = method.ToString() });
        return userSession;
    }

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        // Calling logout with nobody signed in does nothing.
        if (session.Current == null) return;
        try
        {
            // The audit is written while the session is still signed in. A failure to write it is
            // only logged, so sign-out always happens.
            await audit.WriteAsync(new AuditEntry("Logout"), ct);
        }
        catch (Exception ex)
        {
            log.Error("Could not write logout audit", ex, null);
        }
        session.SignOut();
    }

    public async Task ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken ct = default)
    {
        var current = session.Require();
        // Validated before the transaction, so a too-short password fails without loading the
        // user.
        SecurityRules.ValidatePassword(newPassword, settings.Current<SecuritySettings>().MinPasswordLength);

        await store.TransactAsync(async tx =>
        {
            var user = await tx.GetRequiredAsync<User>(current.UserId);
            if (!hasher.Verify(currentPassword ?? "", user.PasswordHash))
                throw new BusinessException("Err.Password.CurrentWrong");
            // Checks that the new password differs by verifying it against the old hash, since the
            // stored password exists only as a hash.
            if (hasher.Verify(newPassword, user.PasswordHash))
                throw new BusinessException("Err.Password.SameAsOld");

            user.PasswordHash = hasher.Hash(newPassword);
            user.MustChangePassword = false;
            user.PasswordChangedAt = tx.Now;
            tx.Update(user);
            await audit.WriteAsync(tx, new AuditEntry("PasswordChanged")
            {
                EntityType = nameof(User), EntityId = user.Id, EntityRef = user.Username
            });
        }, ct);

        // Runs only after the transaction finished without throwing, keeping the in-memory session
        // in step with the stored flag.
        current.MustChangePassword = false;
    }

    public async Task ChangeOwnPinAsync(string password, string newPin, CancellationToken ct = default)
    {
        var current = session.Require();
        SecurityRules.ValidatePin(newPin);
        await store.TransactAsync(async tx =>
        {
            var user = await tx.GetRequiredAsync<User>(current.UserId);
            // Changing the PIN needs the account password, not the old PIN. Nothing stops the new
            // PIN from matching the old one.
            if (!hasher.Verify(password ?? "", user.PasswordHash))
                throw new BusinessException("Err.Password.CurrentWrong");
            user.PinHash = hasher.Hash(newPin);
            tx.Update(user);
            await audit.WriteAsync(tx, new AuditEntry("UserModified")
            {
                Description = "PIN changed", EntityType = nameof(User), EntityId = user.Id, EntityRef = user.Username
            });
        }, ct);
    }

    public async Task<bool> ReauthenticateAsync(string password, CancellationToken ct = default)
    {
        var current = session.Require();
        var user = await store.GetAsync<User>(current.UserId, ct);
        // Returns false for a missing or inactive user. It reads outside any transaction and never
        // touches the failure counter or lock.
        return user is { IsActive: true } && hasher.Verify(password ?? "", user.PasswordHash);
    }

    public async Task<List<LoginUser>> GetPinUsersAsync(CancellationToken ct = default)
    {
        // Lists every active user, with or without a PIN, sorted by FullName. The last LoginUser
        // argument tells the caller whether a PIN is set.
        var users = await store.QueryAsync<User>(u => u.IsActive, ct);
        return users.OrderBy(u => u.FullName)
            .Select(u => new LoginUser(u.Id, u.Username, u.FullName, u.FullNameAr, u.PinHash != null))
            .ToList();
    }
}
