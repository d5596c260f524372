/*
 * Keeps approval grants in memory, keyed by a random token, from the supervisor's sign-off until
 * the guarded action redeems them. Issue stores the outcome, the approver's permissions and an
 * expiry taken from the clock. Consume removes the grant and then checks it, so each token works
 * at most once.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Domain.Common;

namespace GalreVik.Application.Security;

/// <summary>
/// Holds manager-approval grants until the operation that consumes them.
/// </summary>
public sealed class ApprovalRegistry
{
    private readonly IClock _clock;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, Grant> _grants = new();

    private sealed record Grant(
        ApprovalOutcome Outcome, IReadOnlySet<string> Permissions, DateTime ExpiresAt, Guid RequesterId);

    public ApprovalRegistry(IClock clock)
    {
        _clock = clock;
    }

    /// <summary>Drops expired grants and issues a new single-use token.</summary>
    internal ApprovalToken Issue(
        ApprovalOutcome outcome, IEnumerable<string> approverPermissions, TimeSpan validity, Guid requesterId)
    {
        // Expired grants are swept only here, on each issue, so stale entries stay until the next
        // approval.
        foreach (var expired in _grants.Where(g => g.Value.ExpiresAt < _clock.Now).Select(g => g.Key).ToList())
        {
            _grants.TryRemove(expired, out _);
        }

        var token = new ApprovalToken(Guid.NewGuid());
        _grants[token.Value] = new Grant(outcome, approverPermissions.ToHashSet(), _clock.Now + validity, requesterId);
        return token;
    }

    /// <summary>Consumes a token. Throws when it is unknown, expired, or its approver lacks the required permission.</summary>
    internal ApprovalOutcome Consume(
        ApprovalToken token, IReadOnlyList<string> permissions)
    {
        // Removal comes first, so a token is used up even when it then fails the expiry or
        // permission check. A grant is still valid at exactly ExpiresAt.
        if (!_grants.TryRemove(token.Value, out var grant) || grant.ExpiresAt < _clock.Now)
        {
            throw new AuthorizationRequiredException("Err.AuthorizationRequired", permissions);
        }

        if (permissions.Any(p => !grant.Permissions.Contains(p)))
        {
            throw new AuthorizationRequiredException("Err.AuthorizationRequired", permissions);
        }

        return grant.Outcome;
    }
}
