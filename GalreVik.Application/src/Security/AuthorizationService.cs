/*
 * Answers permission checks against the signed-in session. Require either passes silently or
 * demands a manager approval token, which ApprovalRegistry redeems for the permissions the user
 * lacks.
 */
using GalreVik.Domain.Common;
using GalreVik.Domain.Security;

namespace GalreVik.Application.Security;

public sealed record ApprovalOutcome(Guid ApproverId, string ApproverName, AuthMethod Method, string Reason,
    decimal MaxDiscountPercent);

public sealed class ApprovalToken
{
    /// <summary>
    /// The constructor is internal, so only code in this assembly can create tokens.
    /// </summary>
    internal ApprovalToken(Guid value) => Value = value;
    public Guid Value { get; }
}

/// <inheritdoc />
public sealed class AuthorizationService : IAuthorizationService
{
    private readonly ISessionContext session;
    private readonly ApprovalRegistry registry;

    public AuthorizationService(ISessionContext session, ApprovalRegistry registry)
    {
        this.session = session;
        this.registry = registry;
    }

    /// <summary>
    /// Returns false rather than throwing when nobody is signed in, unlike Demand and Require.
    /// </summary>
    public bool Has(string permission) => session.Current?.Has(permission) ?? false;

    public void Demand(string permission)
    {
        var user = session.Current ?? throw new BusinessException("Err.NotSignedIn");
        if (!user.Has(permission)) throw new PermissionDeniedException(permission);
    }

    public ApprovalOutcome? Require(ApprovalToken? approval, params string?[] permissions)
    {
        var user = session.Current ?? throw new BusinessException("Err.NotSignedIn");
        // Null entries are ignored and duplicates are removed. For ["Void", "Void", null], only
        // "Void" is checked.
        var lacking = permissions.Where(p => p != null && !user.Has(p)).Select(p => p!).Distinct().ToList();
        // When nothing is lacking, null is returned, and any approval passed in is left unused and
        // unconsumed.
        if (lacking.Count == 0) return null;

        // The exception carries the lacking list, so the caller knows which rights an approver
        // must cover.
        if (approval == null) throw new AuthorizationRequiredException("Err.AuthorizationRequired", lacking);
        return registry.Consume(approval, lacking);
    }
}
