/*
 * Search filters for AuditService.QueryAsync. From is inclusive, To is exclusive, and at most Max
 * of the newest rows come back.
 */
namespace GalreVik.Application.Audit;

public sealed class AuditQuery
{
    public DateTime? From { get; init; }
    public DateTime? To { get; init; }
    public string? Action { get; init; }
    public Guid? UserId { get; init; }
    public string? Text { get; init; }
    public int Max { get; init; } = 2000;
}

public sealed record AuditVerification(bool IsValid, long Records, long? FirstBrokenSequence);
