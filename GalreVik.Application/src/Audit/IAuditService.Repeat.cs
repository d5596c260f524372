/*
 * Two write paths into the audit log: one joins the caller's open transaction, the other takes
 * only a cancellation token and needs no transaction. Reads filter entries through a query object,
 * and VerifyAsync checks the whole chain and reports the outcome.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Application.Audit;
using GalreVik.Domain.Audit;

namespace GalreVik.Application.Audit;

/// <summary>
/// Hash-chained, append-only audit log (spec §8). There is intentionally no
/// Update/Delete/DropAll here — the trace can't be edited or wiped through the
/// app. Writes receive the caller's transaction so a @void can never roll back
/// the record of itself.
/// </summary>
public interface IAuditService
{
    Task WriteAsync(IDataTransaction tx, AuditEntry entry);
    Task WriteAsync(AuditEntry entry, CancellationToken ct = default);

    Task<List<AuditLog>> QueryAsync(AuditQuery query, CancellationToken ct = default);
    Task<AuditVerification> VerifyAsync(CancellationToken ct = default);
}
