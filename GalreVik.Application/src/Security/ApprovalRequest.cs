/*
 * Carries one sign-off attempt: the permissions needed, the method, the credential fields that
 * method reads, and the reason and context for the audit trail.
 */
using GalreVik.Domain.Security;

namespace GalreVik.Application.Security;

public sealed class ApprovalRequest
{
    public required IReadOnlyList<string> Permissions { get; init; }
    public AuthMethod Method { get; init; } = AuthMethod.Password;

    public string? Username { get; init; }
    public Guid? UserId { get; init; }
    public string? Secret { get; init; }
    public string? CardUid { get; init; }

    public string? Reason { get; init; }
    public string? Context { get; init; }
}
