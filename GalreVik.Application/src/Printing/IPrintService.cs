using GalreVik.Application.Hardware;
using GalreVik.Application.Security;
using GalreVik.Domain.Inventory;
using GalreVik.Domain.Kitchen;

namespace GalreVik.Application.Printing;

/// <summary>
/// Print multiplexing (V12 §4, §7.2, DATABASE §4.21): every job gets a pending/sending/printed/failed/canceled record,
/// sends go through the device port with its timeout, and a printer outage never rolls back the business
/// write — the job stays pending with <c>retry_after</c> set and is swept on press/startup (DEVIATIONS §12).
/// </summary>
public interface IPrintService
{
    /// <summary>Print (or reprint) one order receipt. For reprints past the configured sensitive count a
    /// same-session manager <see cref="ApprovalToken"/> is required (<c>reprint:sensitive</c>,
    /// DEVIATIONS §12).</summary>
    Task<OutputResult> PrintReceiptAsync(Guid orderId, ApprovalToken? approval = null,
        CancellationToken ct = default);

    /// <summary>Render and send one ticket per requested id — ordinary set sends and explicit reprints alike
    /// (a robustness seam; non-existent ids are skipped). Reprint routing follows DEVIATIONS §12: every open
    /// live station is made consistent, inactive stations are recorded as inactive, and station-less tickets
    /// raise the fallback alert once per day instead of becoming open-to-send backlog.</summary>
    Task<List<OutputResult>> PrintKitchenTicketsAsync(IEnumerable<Guid> ticketIds, bool reprint = false,
        CancellationToken ct = default);

    /// <summary>Refund receipt, same rules as a sale receipt (V12 §5.2).</summary>
    Task<OutputResult> PrintRefundAsync(Guid refundId, CancellationToken ct = default);

    /// <summary>Plain-text shift report.</summary>
    Task<OutputResult> PrintShiftReportAsync(Guid shiftId, CancellationToken ct = default);

    /// <summary>Receipt-type test print to one printer (<c>print:test</c> manager+, security matrix).</summary>
    Task<OutputResult> PrintTestAsync(Guid printerId, CancellationToken ct = default);

    /// <summary>Compose the receipt document for an order — the exact bytes
    /// <see cref="PrintReceiptAsync"/> would send — WITHOUT recording a job or touching a printer: the
    /// sale screen's "Preview" button renders this in an on-screen modal so the cashier sees precisely
    /// what would print, without using paper. Filled with placeholder data when
    /// <see cref="AppConfig.DebugFill"/> is on, by the same rule as a real print.</summary>
    Task<PrintDocument> BuildReceiptPreviewAsync(Guid orderId, CancellationToken ct = default);
}
