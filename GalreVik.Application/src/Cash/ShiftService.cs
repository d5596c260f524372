/*
 * Manages a till's cash shift for the current terminal. Opening enforces at most one open shift
 * per terminal, and every later operation looks that shift up again inside its own transaction.
 * ComputeAsync derives all shift totals from stored payments, refunds, cash transactions and
 * drawer-paid expenses. It is reused for live summaries, the cash-out limit and the figures kept
 * at close. Each write runs in one store transaction that also writes its audit entry.
 * ShiftChanged is published only after that transaction returns, so no event is raised when it
 * throws.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Application.Audit;
using GalreVik.Application.Common;
using GalreVik.Domain.Cash;
using GalreVik.Domain.Payments;
using GalreVik.Domain.Common;
using GalreVik.Application.Security;

namespace GalreVik.Application.Cash;

/// <summary>
/// Holds no state besides the shared ServiceCore, which supplies session, user, authorization,
/// store, numbering, rounding, audit and events; all per-call state lives inside each transaction.
/// </summary>
public sealed class ShiftService : IShiftService
{
    private readonly ServiceCore _core;
    public ShiftService(ServiceCore core) => _core = core;

    /// <summary>The open shift of this terminal, or null.</summary>
    public async Task<CashShift?> GetCurrentAsync(CancellationToken ct = default)
    {
        // Reads outside any transaction; if several open shifts existed for the terminal, the
        // first one returned would be used.
        var terminal = _core.Session.TerminalId;
        var open = await _core.Store.QueryAsync<CashShift>(
            s => s.Status == ShiftStatus.Open && s.TerminalId == terminal , ct);
        return open.FirstOrDefault();
    }

    public async Task<CashShift> OpenAsync(decimal openingCash, string? notes,
        CancellationToken ct = default)
    {
        // Permission, licence and sign checks all run before any store access; zero opening cash
        // is accepted.
        _core.Auth.Demand("shift.open");
        _core.License.DemandSelling();
        if (openingCash < 0) throw new BusinessException("Err.Value.Negative");

        var shift = await _core.Store.TransactAsync(async tx =>
        {
            var terminal = _core.Session.TerminalId;
            // The existence check and the insert share one transaction, so the
            // one-open-shift-per-terminal rule is checked together with the write.
            if (await tx.AnyAsync<CashShift>(
                s => s.Status == ShiftStatus.Open && s.TerminalId == terminal))
                throw new BusinessException("Err.Shift.AlreadyOpen");

            // The business date comes from the transaction clock. A day close for that date blocks
            // new shifts unless its ReopenedAt is set.
            var date = _core.BusinessDate(tx.Now);
            if (await tx.AnyAsync<DayClose>(d => d.BusinessDate == date && d.ReopenedAt == null))
                throw new BusinessException("Err.Day.Closed");

            // Opening cash is rounded once here, so summaries and the audit text both use the
            // stored rounded value.
            var shift = new CashShift
            {
                Number = await _core.Numbers.NextAsync(tx, "shift"),
                TerminalName = _core.Session.TerminalName,
                OpenedBy = _core.User.UserId,
                OpenedByName = _core.User.FullName,
                OpenedAt = tx.Now,
                OpeningCash = _core.Round(openingCash),
                BusinessDate = date,
                Notes = notes?.Trim()
            };
            tx.Insert(shift);
            await _core.Audit.WriteAsync(tx, new AuditEntry("ShiftOpened")
            {
                EntityType = nameof(CashShift),
                EntityId = shift.Id,
                EntityRef = shift.Number,
                Description = $"opening cash {shift.OpeningCash}"
            });
            return shift;
        }, ct);

        // Raised after the transaction completes, so listeners reading the store find the new
        // shift.
        _core.Events.Publish(new ShiftChanged());
        return shift;
    }

    /// <summary>Live summary of a shift, computed from its records.</summary>
    public async Task<ShiftSummary> GetSummaryAsync(Guid shiftId,
        CancellationToken ct = default)
    {
        return await _core.Store.TransactAsync(async tx =>
        {
            var shift = await tx.GetRequiredAsync<CashShift>(shiftId);
            return await ComputeAsync(tx, shift);
        }, ct);
    }

    /// <summary>
    /// Only aggregates records read through the given transaction and changes nothing, so both read
    /// paths and the close and cash-out paths can call it. Payments count only when Completed,
    /// while refunds and cash transactions count regardless of status.
    /// </summary>
    internal static async Task<ShiftSummary> ComputeAsync(IDataTransaction tx, CashShift shift)
    {
        var payments = await tx.QueryAsync<Payment>(p =>
            p.ShiftId == shift.Id && p.Status == PaymentStatus.Completed);
        var refunds = await tx.QueryAsync<Refund>(r => r.ShiftId == shift.Id);
        var cash = await tx.QueryAsync<CashTransaction>(c => c.ShiftId == shift.Id);
        var expenses = await tx.QueryAsync<Expense>(e =>
            e.ShiftId == shift.Id && e.PaidFromDrawer && !e.IsCancelled);

        // Cash and non-cash totals split on PaymentKind, but SalesByMethod groups on MethodCode.
        // OrderCount counts distinct orders, so an order paid in two parts counts once. Out
        // transactions carrying an ExpenseId are kept out of CashOut, so drawer money spent on
        // expenses enters only through CashExpenses.
        var summary = new ShiftSummary
        {
            OpeningCash = shift.OpeningCash,
            CashSales = payments.Where(p => p.Kind == PaymentKind.Cash).Sum(p => p.Amount),
            NonCashSales = payments.Where(p => p.Kind != PaymentKind.Cash).Sum(p => p.Amount),
            CashRefunds = refunds.Where(r => r.Kind == PaymentKind.Cash).Sum(r => r.Amount),
            TotalRefunds = refunds.Sum(r => r.Amount),
            CashIn = cash.Where(c => c.Type == CashTransactionType.CashIn).Sum(c => c.Amount),
            CashOut = cash
                .Where(c => c.Type == CashTransactionType.CashOut && c.ExpenseId == null)
                .Sum(c => c.Amount),
            CashExpenses = expenses.Sum(e => e.Amount),
            OrderCount = payments.Select(p => p.OrderId).Distinct().Count(),
            ManualDrawerOpenings = cash.Count(c => c.Type == CashTransactionType.DrawerOpen),
            SalesByMethod = payments.GroupBy(p => p.MethodCode)
                .ToDictionary(g => g.Key, g => g.Sum(p => p.Amount))
        };
        // TotalSales is gross: refunds are reported separately and not subtracted.
        summary.TotalSales = summary.CashSales + summary.NonCashSales;

        // Every opening the drawer produced on this shift: cash payments,
        // cash refunds, cash in/out and the manual (no-sale) openings.
        summary.DrawerOpenings = payments.Count(p => p.Kind == PaymentKind.Cash)
                               + refunds.Count(r => r.Kind == PaymentKind.Cash)
                               + cash.Count(c => c.Type != CashTransactionType.DrawerOpen)
                               + summary.ManualDrawerOpenings;

        // Example: opening 100, cash sales 250, cash refunds 20, cash in 50, cash out 30 and
        // expenses 10 give 100 + 250 − 20 + 50 − 30 − 10 = 340. Non-cash sales never enter it.
        summary.ExpectedCash = summary.OpeningCash + summary.CashSales - summary.CashRefunds
                             + summary.CashIn - summary.CashOut - summary.CashExpenses;
        return summary;
    }

    // ------------------------------------------------------------------
    // Close
    // ------------------------------------------------------------------
    public async Task<CashShift> CloseAsync(CloseShiftRequest request,
        ApprovalToken? approval = null, CancellationToken ct = default)
    {
        _core.Auth.Demand("shift.close");
        // Zero counted cash is accepted; only negatives are rejected.
        if (request.CountedCash < 0) throw new BusinessException("Err.Value.Negative");

        var shift = await _core.Store.TransactAsync(async tx =>
        {
            var terminal = _core.Session.TerminalId;
            // Closing always targets the terminal's current open shift, never a shift chosen by
            // the caller.
            var open = (await tx.QueryAsync<CashShift>(s =>
                s.Status == ShiftStatus.Open && s.TerminalId == terminal)).FirstOrDefault()
                ?? throw new BusinessException("Err.Shift.NotOpen");

            // In a shared, centralized shift, any operator may close it.Otherwise only the
            // opener, or an authorized supervisor.
            if (!_core.Pos.ShiftSharedByUsers && open.OpenedBy != _core.User.UserId)
                _core.Auth.Demand("shift.approve_variance");

            // Expected cash is recomputed inside the closing transaction, so the stored figures
            // match the records read in that same transaction.
            var summary = await ComputeAsync(tx, open);
            var counted = _core.Round(request.CountedCash);
            var variance = counted - summary.ExpectedCash;

            ApprovalOutcome? varianceApproval = null;
            // The comparison is strict, so a variance exactly at the threshold needs no approval.
            // Example: expected 340, counted 320 gives variance −20; with threshold 10, 20 > 10,
            // so Require is called with the supplied token.
            if (Math.Abs(variance) > _core.Pos.ShiftVarianceThreshold)
                varianceApproval = _core.Auth.Require(approval, "shift.approve_variance");

            // All close fields are set on the loaded shift and persisted by the single Update
            // below. Summary keeps the totals as computed at closing.
            open.Status = ShiftStatus.Closed;
            open.ClosedAt = tx.Now;
            open.ClosedBy = _core.User.UserId;
            open.ClosedByName = _core.User.FullName;
            open.CountedCash = counted;
            open.ExpectedCash = summary.ExpectedCash;
            open.Variance = variance;
            open.DenominationCounts = request.Denominations;
            open.VarianceApprovedBy = varianceApproval?.ApproverId;
            open.VarianceApprovedByName = varianceApproval?.ApproverName;
            // Existing notes and the closing note are joined with " | ", and blank parts are
            // dropped.
            open.Notes = string.Join(" | ", new[] { open.Notes, request.Notes?.Trim() }
                .Where(n => !string.IsNullOrWhiteSpace(n)));
            open.Summary = summary;

            tx.Update(open);
            await _core.Audit.WriteAsync(tx, new AuditEntry("ShiftClosed")
            {
                EntityType = nameof(CashShift),
                EntityId = open.Id,
                EntityRef = open.Number,
                Description = $"expected {summary.ExpectedCash}, counted {counted}, variance {variance}",
                Approval = varianceApproval
            });
            return open;
        }, ct);

        _core.Events.Publish(new ShiftChanged());
        return shift;
    }

    // ------------------------------------------------------------------
    // Cash in / out
    // ------------------------------------------------------------------
    public async Task<CashTransaction> CashInOutAsync(CashTransactionType type,
        decimal amount, string reasonCode, string? reason, ApprovalToken? approval = null,
        CancellationToken ct = default)
    {
        // DrawerOpen is handled only by RecordManualDrawerOpenAsync, so only In and Out reach the
        // store here. The amount must be strictly positive and a reason code is mandatory, while
        // the free-text reason is optional.
        if (type == CashTransactionType.DrawerOpen)
            throw new BusinessException("Err.Cash.Type");
        if (amount <= 0) throw new BusinessException("Err.Value.Positive");
        if (string.IsNullOrWhiteSpace(reasonCode)) throw new BusinessException("Err.Reason.Required");

        var result = await _core.Store.TransactAsync(async t =>
        {
            var terminal = _core.Session.TerminalId;
            var shift = (await t.QueryAsync<CashShift>(s =>
                s.Status == ShiftStatus.Open && s.TerminalId == terminal)).FirstOrDefault()
                ?? throw new BusinessException("Err.Shift.NotOpen");

            // You cannot remove more cash than the drawer holds.
            if (type == CashTransactionType.CashOut)
            {
                // The limit is the live ExpectedCash of the open shift. With expected 340,
                // removing 340 passes but 340.01 fails. Cash in has no upper limit.
                var summary = await ComputeAsync(t, shift);
                if (amount > summary.ExpectedCash)
                    throw new BusinessException("Err.Cash.Insufficient");
            }

            // Authorization comes after the balance check, so an oversized cash-out fails before
            // any approval is sought.
            var outcome = _core.Auth.Require(approval, "cash.inout");

            // A blank free-text reason falls back to the reason code, so every record carries some
            // reason.
            var cash = new CashTransaction
            {
                ShiftId = shift.Id,
                Type = type,
                Amount = _core.Round(amount),
                ReasonCode = reasonCode,
                Reason = string.IsNullOrWhiteSpace(reason) ? reasonCode : reason.Trim(),
                UserId = _core.User.UserId,
                UserName = _core.User.FullName,
                AuthorizedBy = outcome?.ApproverId,
                AuthorizedByName = outcome?.ApproverName,
                BusinessDate = _core.BusinessDate(t.Now)
            };
            t.Insert(cash);
            // The audit entry points at the shift rather than the cash record, and its action name
            // follows the type.
            await _core.Audit.WriteAsync(t, new AuditEntry(type == CashTransactionType.CashIn ? "CashIn" : "CashOut")
            {
                EntityType = nameof(CashShift),
                EntityId = shift.Id,
                EntityRef = shift.Number,
                Description = cash.Amount.ToString(),
                Reason = cash.Reason,
                Approval = outcome
            });
            return cash;
        }, ct);

        _core.Events.Publish(new ShiftChanged());
        return result;
    }

    /// <summary>
    /// Opens the cash drawer without a sale: audited, optionally PIN-approved, and
    /// counted among the shift's drawer openings so no opening goes unexplained.
    /// </summary>
    public async Task<CashTransaction> RecordManualDrawerOpenAsync(string? reason,
        ApprovalToken? approval = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(reason))
            throw new BusinessException("Err.Reason.Required");

        var result = await _core.Store.TransactAsync(async t =>
        {
            // Approval is required before the shift lookup. The record is stored even when this
            // terminal has no open shift, and the audit entry then has no entity id or reference.
            var outcome = _core.Auth.Require(approval, "drawer.open");
            var shift = (await t.QueryAsync<CashShift>(s =>
                s.Status == ShiftStatus.Open && s.TerminalId == _core.Session.TerminalId))
                .FirstOrDefault();

            // With a zero amount the record adds nothing to CashIn or CashOut. It only raises
            // ManualDrawerOpenings and DrawerOpenings in ComputeAsync.
            var record = new CashTransaction
            {
                ShiftId = shift?.Id ?? Guid.Empty,
                Type = CashTransactionType.DrawerOpen,
                Amount = 0,
                ReasonCode = "manual",
                Reason = reason.Trim(),
                UserId = _core.User.UserId,
                UserName = _core.User.FullName,
                AuthorizedBy = outcome?.ApproverId,
                AuthorizedByName = outcome?.ApproverName,
                BusinessDate = _core.BusinessDate(t.Now)
            };
            t.Insert(record);

            await _core.Audit.WriteAsync(t, new AuditEntry("ManualDrawerOpen")
            {
                EntityType = nameof(CashShift),
                EntityId = shift?.Id,
                EntityRef = shift?.Number,
                Reason = reason.Trim(),
                Approval = outcome
            });
            return record;
        }, ct);

        _core.Events.Publish(new ShiftChanged());
        return result;
    }

    // ------------------------------------------------------------------
    public async Task<List<CashShift>> GetShiftsAsync(DateOnly from, DateOnly to,
        CancellationToken ct = default)
    {
        // Either cash.view or shift.close is enough to list shifts; Demand is reached only when
        // cash.view is missing.
        if (!_core.Auth.Has("cash.view"))
            _core.Auth.Demand("shift.close");
        // Both date bounds are inclusive on BusinessDate, and results are returned newest opening
        // first.
        var all = await _core.Store.QueryAsync<CashShift>(
            s => s.BusinessDate >= from && s.BusinessDate <= to, ct);
        return all.OrderByDescending(s => s.OpenedAt).ToList();
    }

    public async Task<List<CashTransaction>> GetTransactionsAsync(Guid shiftId,
        CancellationToken ct = default)
    {
        // Returns oldest first by CreatedAt; manual drawer openings appear alongside cash in and
        // out records.
        var all = await _core.Store.QueryAsync<CashTransaction>(
            c => c.ShiftId == shiftId, ct);
        return all.OrderBy(c => c.CreatedAt).ToList();
    }
}
