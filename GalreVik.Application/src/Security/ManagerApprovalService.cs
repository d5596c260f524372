/*
 * Checks a supervisor's identity for a cashier's request and, on success, turns it into a
 * single-use approval token. AllowedMethods works out from settings which of card, PIN or password
 * may be used, and GetApproversAsync lists who could sign off. ApproveAsync finds the approver,
 * then checks lock, active status, secret and permissions inside one data-store transaction, and
 * audits every outcome. Failed checks go through the local Reject helper, and success ends in
 * ApprovalRegistry.Issue.
 */
using System.Linq.Expressions;
using GalreVik.Application.Abstractions;
using GalreVik.Application.Audit;
using GalreVik.Application.Common;
using GalreVik.Domain.Common;
using GalreVik.Domain.Security;
using GalreVik.Domain.Settings;

namespace GalreVik.Application.Security;

public sealed class ManagerApprovalService : IManagerApprovalService
{
    private readonly IDataStore _store;
    private readonly ISessionContext _session;
    private readonly IPasswordHasher _hasher;
    private readonly NfcCardHasher _cardHasher;
    private readonly ApprovalRegistry _registry;
    private readonly IAuditService _audit;
    private readonly ISettingsService _settings;

    public ManagerApprovalService(
        IDataStore store, ISessionContext session, IPasswordHasher hasher, NfcCardHasher cardHasher,
        ApprovalRegistry registry, IAuditService audit, ISettingsService settings)
    {
        _store = store;
        _session = session;
        _hasher = hasher;
        _cardHasher = cardHasher;
        _registry = registry;
        _audit = audit;
        _settings = settings;
    }

    public IReadOnlyList<AuthMethod> AllowedMethods()
    {
        var security = _settings.Current<SecuritySettings>();
        var methods = new List<AuthMethod>();
        // Card sign-in is offered only when security settings enable it and the reader mode is not
        // Disabled.
        if (security.ManagerAuthByNfc && _settings.Current<NfcSettings>().Mode != NfcReaderMode.Disabled)
        {
            methods.Add(AuthMethod.Nfc);
        }

        if (security.ManagerAuthByPin)
        {
            methods.Add(AuthMethod.Pin);
        }

        if (security.ManagerAuthByPassword)
        {
            methods.Add(AuthMethod.Password);
        }

        if (methods.Count == 0)
        {
            methods.Add(AuthMethod.Password); // never leave the operator without any way to authorize
        }

        return methods;
    }

    public async Task<List<ApproverInfo>> GetApproversAsync(
        IReadOnlyList<string> permissions, CancellationToken ct = default)
    {
        var users = await _store.QueryAsync<User>(u => u.IsActive, ct);
        var roles = await _store.QueryAsync<Role>(null, ct);
        // The current session user is left out, so a cashier never appears as their own approver.
        // With an empty permissions list, All is true and every other active user is returned.
        return users
            .Where(u => u.Id != _session.Current?.UserId)
            .Where(u => permissions.All(SecurityRules.Resolve(u, roles).Permissions.Contains))
            .OrderBy(u => u.FullName)
            .Select(u => new ApproverInfo(u.Id, u.FullName, u.FullNameAr, u.PinHash is not null))
            .ToList();
    }

    public async Task<ApprovalToken> ApproveAsync(ApprovalRequest request, CancellationToken ct = default)
    {
        var requester = _session.Require();
        // An empty permission list would approve nothing, so it is refused before any lookup.
        if (request.Permissions.Count == 0)
        {
            throw new BusinessException("Err.Approval.Invalid");
        }

        if (!AllowedMethods().Contains(request.Method))
        {
            throw new BusinessException("Err.Approval.MethodDisabled");
        }

        var security = _settings.Current<SecuritySettings>();
        // The card UID is hashed before the transaction starts, and only for card requests with a
        // non-blank UID. Cards are matched by this hash.
        var cardHash = request.Method == AuthMethod.Nfc && !string.IsNullOrWhiteSpace(request.CardUid)
            ? await _cardHasher.HashAsync(request.CardUid!)
            : null;

        const string invalidCode = "Err.Approval.Invalid";
        return await _store.TransactAsync(async tx =>
        {
            User? approver = null;
            NfcCard? card = null;
            switch (request.Method)
            {
                case AuthMethod.Password:
                    // Usernames match case-insensitively after trimming, so " Admin " finds admin.
                    // A missing name becomes an empty string.
                    var name = request.Username?.Trim().ToLower() ?? "";
                    approver = (await tx.QueryAsync<User>(u => u.Username.ToLower() == name)).FirstOrDefault();
                    break;
                case AuthMethod.Pin:
                    // PIN requests name the approver by id. Without an id, no approver is found.
                    if (request.UserId is { } userId)
                    {
                        approver = await tx.GetAsync<User>(userId);
                    }

                    break;
                case AuthMethod.Nfc:
                    if (cardHash is not null)
                    {
                        // Only an active card can identify an approver, and that card's owner
                        // becomes the approver.
                        card = (await tx.QueryAsync<NfcCard>(c => c.UidHash == cardHash && c.Status == NfcCardStatus.Active)).FirstOrDefault();
                        if (card is not null)
                        {
                            approver = await tx.GetAsync<User>(card.UserId);
                        }
                    }

                    break;
            }

            // Reject always throws, so each failed check below ends the method. Its audit entry is
            // written through tx before the throw.
            if (approver is null)
            {
                await Reject(request.Method == AuthMethod.Nfc ? "Err.Nfc.UnknownCard" : invalidCode, "unknown approver");
                return null!;
            }

            // A locked approver is refused before the secret is checked, so tries made during a
            // lock do not raise FailedAttempts.
            if (approver.LockedUntil is { } until && until > tx.Now)
            {
                await Reject("Err.Approval.Locked", approver.Username);
            }

            if (!approver.IsActive)
            {
                await Reject(invalidCode, approver.Username + " inactive");
            }

            // A card request counts as verified once an active card has matched. A user with no
            // PIN hash never passes by PIN.
            var verified = request.Method switch
            {
                AuthMethod.Password => _hasher.Verify(request.Secret ?? "", approver!.PasswordHash),
                AuthMethod.Pin => approver!.PinHash is not null && _hasher.Verify(request.Secret ?? "", approver.PinHash),
                AuthMethod.Nfc => card is not null,
                _ => false
            };
            if (!verified)
            {
                approver!.FailedAttempts++;
                // A threshold of 0 turns lockout off. Example: with a threshold of 3 and attempts
                // at 2, one more failure makes 3. The account then locks for LockoutMinutes (at
                // least 1), and the counter restarts at 0.
                if (security.LockoutThreshold > 0 && approver.FailedAttempts >= security.LockoutThreshold)
                {
                    approver.LockedUntil = tx.Now.AddMinutes(Math.Max(1, security.LockoutMinutes));
                    approver.FailedAttempts = 0;
                }

                // The raised failure count is handed to tx before Reject throws.
                tx.Update(approver);
                await Reject(invalidCode, approver.Username);
            }

            var roles = await tx.QueryAsync<Role>(null);
            var resolved = SecurityRules.Resolve(approver!, roles);
            var missingPermission = request.Permissions.Any(p => !resolved.Permissions.Contains(p));
            if (missingPermission)
            {
                await Reject("Err.Approval.NoPermission", approver!.Username);
            }

            // A success clears the failure counter and stamps the card's last use.
            approver!.FailedAttempts = 0;
            tx.Update(approver);
            if (card is not null)
            {
                card.LastUsedAt = tx.Now;
                tx.Update(card);
            }

            var outcome = new ApprovalOutcome(
                approver.Id, approver.FullName, request.Method, request.Reason, resolved.MaxDiscountPercent);

            await _audit.WriteAsync(tx, new AuditEntry("ManagerAuthorization")
            {
                Description = string.Join(",", request.Permissions) + " | requested by " + requester.Username,
                EntityRef = request.Context,
                Approval = outcome,
                Reason = request.Reason
            });

            // The grant keeps only the requested permissions, which the approver was checked to
            // hold, and lasts at least 15 seconds: a setting of 5 still gives 15.
            return _registry.Issue(
                outcome, request.Permissions.ToHashSet(), TimeSpan.FromSeconds(Math.Max(15, security.ApprovalValiditySeconds)),
                requester.UserId);

            // Writes a failure audit entry with the permissions, method and detail, then throws
            // the business error code wrapped in CommitThenThrow.
            async Task Reject(string code, string detail)
            {
                await _audit.WriteAsync(tx, new AuditEntry("ManagerAuthorizationFailed")
                {
                    Description = $"{string.Join(",", request.Permissions)} | {request.Method} | {detail}",
                    EntityRef = request.Context,
                    Reason = request.Reason
                });
                throw new CommitThenThrow(new BusinessException(code));
            }
        }, ct);
    }
}
