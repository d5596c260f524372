namespace GalreVik.Application.Security;

/// <summary>
/// Permission checks against the JiT role-row union (security addendum §2.8). Permissions are
/// never cached across mutations' re-evaluation points: the role set is read through
/// <see cref="ISessionContext"/>, which admin mutations re-prime for live sessions.
/// </summary>
public interface IAuthorizationService
{
    /// <summary>True when the current session holds the permission *now* (never cached across an admin edit).</summary>
    bool Has(string permission);

    /// <summary>Throws <see cref="GalreVik.Domain.Common.PermissionDeniedException"/> (auth:denied) when not held.</summary>
    void Demand(string permission);

    /// <summary>
    /// Validate a manager/owner <see cref="ApprovalToken"/> for an operation that needs one
    /// (discount, void, refund, completion override, 25-50% complete discount). An owner token
    /// satisfies a manager permission (enforced by PIN login, V12 §9.1); login tokens for users lacking
    /// <paramref name="permissions"/> are denials, and an open drawer session is never an authenticated
    /// approval (security addendum §2.10).
    /// </summary>
    /// <param name="permissions">Every listed permission is required.</param>
    ApprovalOutcome? Require(ApprovalToken? approval, params string?[] permissions);
}
