/*
 * Cash shift lifecycle: read the current shift (nullable, since none may be open), open one with a
 * starting cash amount, move cash in or out with a reason code, and log drawer openings that have
 * no sale. A shift is then closed through a request object. Summaries and transactions are looked
 * up by shift id, and shifts by date range. Cash movements, drawer openings and closing accept an
 * optional approval token.
 */
using GalreVik.Application.Security;
using GalreVik.Domain.Cash;

namespace GalreVik.Application.Cash;

public interface IShiftService
{
    Task<CashShift?> GetCurrentAsync(CancellationToken ct = default);
    Task<CashShift> OpenAsync(decimal openingCash, string? notes, CancellationToken ct = default);
    Task<ShiftSummary> GetSummaryAsync(Guid shiftId, CancellationToken ct = default);
    Task<CashShift> CloseAsync(CloseShiftRequest request, ApprovalToken? approval = null, CancellationToken ct = default);
    Task<CashTransaction> CashInOutAsync(CashTransactionType type, decimal amount, string reasonCode, string? reason, ApprovalToken? approval = null, CancellationToken ct = default);

    /// <summary>Opening the drawer without a transaction is risk, so it's logged (spec §13.7, §15.3).</summary>
    Task<CashTransaction> RecordManualDrawerOpenAsync(string? reason, ApprovalToken? approval = null, CancellationToken ct = default);

    Task<List<CashShift>> GetShiftsAsync(DateOnly from, DateOnly to, CancellationToken ct = default);
    Task<List<CashTransaction>> GetTransactionsAsync(Guid shiftId, CancellationToken ct = default);
}
