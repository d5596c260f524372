using GalreVik.Domain.Security;

namespace GalreVik.Application.Security;

/// <summary>
/// Decoupled re-authentication (authorization addendum §5.3): a manager/owner authenticates at
/// THIS authorization point under their own identity; the requesting user's session is untouched.
/// </summary>
public interface IManagerApprovalService
{
    /// <summary>Re-authenticate approvers and mint a single-use, purpose-scoped token. Throws
    /// <c>manager_approval_required</c> when the method is not enabled, credentials fail, the
    /// actor equals the requesting session, or an enforced-MFA recent check is missing.</summary>
    Task<ApprovalToken> ApproveAsync(ApprovalRequest request, CancellationToken ct = default);

    /// <summary>Approvers currently holding a named permission (across all roles via their
    /// role-row union; the admin's grant UI needs "who can approve voids").</summary>
    Task<List<ApproverInfo>> GetApproversAsync(IReadOnlyList<string> permissions, CancellationToken ct = default);

    /// <summary>The method allow-list — only password-only is offered (MFA deferred, §5.1/§5.3).</summary>
    IReadOnlyList<AuthMethod> AllowedMethods();
}
