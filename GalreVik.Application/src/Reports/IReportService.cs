/*
 * Declares how reports are run. IsFinancial and CanRun are synchronous checks the UI makes before
 * offering a kind. RunAsync runs the query for an inclusive date range and a language, and throws
 * when the staffer may not read that kind.
 */
namespace GalreVik.Application.Reports;

/// <summary>The Reports screen's queries: a kind, an inclusive date range, and a
/// side-effect-free result. Nothing here mutates; <see cref="IsFinancial"/> names the kinds whose
/// access is evidenced (reports:financial).</summary>
public interface IReportService
{
    /// <summary>
    /// Synchronous and depends only on the kind, while CanRun also depends on the signed-in
    /// staffer.
    /// </summary>
    bool IsFinancial(ReportKind kind);

    /// <summary>Whether this staffer may run the kind — per kind, and row-scoped too: a cashier gets
    /// personal activity and their own attendance, a server nothing. The route already requires
    /// reports:run; this is the finer UI gate for pickers and quick tiles.</summary>
    bool CanRun(ReportKind kind);

    /// <summary>Runs a report: completed-only, refund-excluded. Inverted
    /// ranges swap silently; future to-dates clamp. <paramref name="arabic"/> is the effective UI
    /// language (closure snapshot for an archived booking). Throws <see cref="GalreVik.Domain.Common.PermissionDeniedException"/>
    /// (auth:denied) when this staffer may not read the kind.</summary>
    Task<ReportResult> RunAsync(ReportKind kind, DateOnly from, DateOnly to, bool arabic,
        CancellationToken ct = default);
}
