/*
 * Builds an end-of-day report from a day's orders, captured payments, refunds, shifts, cash
 * movements and uncancelled expenses, and seals or unseals the day with a DayClose record.
 * BuildAsync does all the computing: PreviewAsync runs it on its own, and CloseDayAsync runs it
 * inside the same transaction that checks for open shifts and orders, cancels empty orders, frees
 * their tables, inserts the record and writes the audit entry. A day counts as closed while it has
 * a DayClose row whose ReopenedAt is null. ReopenDayAsync stamps that field instead of deleting
 * the row, so the day can be closed again later.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Application.Audit;
using GalreVik.Application.Common;
using GalreVik.Application.Security;
using GalreVik.Domain.Cash;
using GalreVik.Domain.Common;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Payments;
using GalreVik.Domain.Tables;

namespace GalreVik.Application.Cash;

/// <summary>Builds a whole-day report and seals the day.</summary>
public sealed class EndOfDayService : IEndOfDayService
{
    /// <summary>
    /// Shared ServiceCore; every method reaches the store, authorization, current user, numbering,
    /// audit and events through it.
    /// </summary>
    private readonly ServiceCore _core;

    public EndOfDayService(ServiceCore core) => _core = core;

    /// <summary>Read-only report for a day.</summary>
    /// <param name="date">The business day to report on.</param>
    /// <param name="ct">A cancellation token.</param>
    /// <returns>The report.</returns>
    public Task<EndOfDayReport> PreviewAsync(DateOnly date, CancellationToken ct = default)
    {
        // A user with eod.run may preview without cash.view; anyone else falls back to the
        // cash.view demand.
        if (!_core.Auth.Has("eod.run")) _core.Auth.Demand("cash.view");
        // Running inside a transaction gives one consistent snapshot of every query BuildAsync
        // makes.
        return _core.Store.TransactAsync(tx => BuildAsync(tx, date), ct);
    }

    /// <summary>The report, computed inside a transaction so it is a consistent snapshot.</summary>
    /// <param name="tx">The transaction to run in.</param>
    /// <param name="date">The business day.</param>
    /// <returns>The report.</returns>
    internal static async Task<EndOfDayReport> BuildAsync(IDataTransaction tx, DateOnly date)
    {
        // All of the day's orders are loaded once, and every order figure below is filtered in
        // memory from this list.
        var orders = await tx.QueryAsync<Order>(o => o.BusinessDate == date);
        // Sold orders must be fully paid and in Paid or Closed status; money and guest totals come
        // only from these.
        var sold = orders.Where(o =>
            o.PaymentState == PaymentState.Paid
            && o.Status is OrderStatus.Paid or OrderStatus.Completed).ToList();
        var payments = await tx.QueryAsync<Payment>(
            p => p.BusinessDate == date && p.Status == PaymentStatus.Completed);
        var refunds = await tx.QueryAsync<Refund>(r => r.BusinessDate == date);
        var shifts = await tx.QueryAsync<CashShift>(s => s.BusinessDate == date);
        var cash = await tx.QueryAsync<CashTransaction>(c => c.BusinessDate == date);
        var expenses = await tx.QueryAsync<Expense>(e => e.Date == date && !e.IsCancelled);

        var report = new EndOfDayReport
        {
            BusinessDate = date,
            OrderCount = sold.Count,
            GuestCount = sold.Sum(o => o.Guests),
            CancelledOrders = orders.Count(o => o.Status == OrderStatus.Cancelled && o.Items.Count > 0),
            VoidedOrders = orders.Count(o => o.Status == OrderStatus.Voided),
            VoidedItems = orders.SelectMany(o => o.Items).Count(i => i.Status == OrderLineStatus.Voided),
            VoidsValue = orders.SelectMany(o => o.Items)
                .Where(i => i.Status == OrderLineStatus.Voided).Sum(i => i.UnitTotal * i.Quantity),
            GrossSales = sold.Sum(o => o.Subtotal),
            Discounts = sold.Sum(o => o.ItemDiscountTotal + o.OrderDiscountTotal),
            ServiceCharges = sold.Sum(o => o.ServiceCharge),
            DeliveryFees = sold.Sum(o => o.DeliveryFee),
            Tax = sold.Sum(o => o.Tax),
            Rounding = sold.Sum(o => o.RoundingAdjustment),
            Refunds = refunds.Sum(r => r.Amount),
            CashSales = payments.Where(p => p.Kind == PaymentKind.Cash).Sum(p => p.Amount),
            KnetSales = payments.Where(p => p.Kind == PaymentKind.Knet).Sum(p => p.Amount),
            CardSales = payments.Where(p => p.Kind == PaymentKind.Card).Sum(p => p.Amount),
            OtherSales = payments.Where(p => p.Kind == PaymentKind.Other).Sum(p => p.Amount),
            LoyaltySales = payments.Where(p => p.Kind == PaymentKind.Loyalty).Sum(p => p.Amount),
            CashRefunds = refunds.Where(r => r.Kind == PaymentKind.Cash).Sum(r => r.Amount),
            Expenses = expenses.Sum(e => e.Amount),
            CashExpenses = expenses.Where(e => e.PaidFromDrawer).Sum(e => e.Amount),
            CashIn = cash.Where(c => c.Type == CashTransactionType.CashIn).Sum(c => c.Amount),
            CashOut = cash.Where(c => c.Type == CashTransactionType.CashOut).Sum(c => c.Amount),
            OpeningCash = shifts.Sum(s => s.OpeningCash),
            OpenShifts = shifts.Count(s => s.Status == ShiftStatus.Open),
            OpenOrders = orders.Count(o => o.Status is OrderStatus.Open or OrderStatus.Held && o.Items.Count > 0),
            SalesByMethod = payments.GroupBy(p => p.MethodCode)
                .ToDictionary(g => g.Key, g => g.Sum(p => p.Amount))
        };
        // Net = sales - refunds.
        report.NetSales = sold.Sum(o => o.Total) - report.Refunds;
        // Divides by the sold total before refunds, rounded to three places, e.g. 10.000 over 3
        // orders gives 3.333; with no orders it is 0 instead of a division by zero.
        report.AverageOrder = report.OrderCount == 0 ? 0m : Math.Round(sold.Sum(o => o.Total) / report.OrderCount, 3);

        // Whole-day cash reconciliation: closed shifts already carry their count;
        // open shifts are computed live.
        decimal expected = 0m, actual = 0m;
        // Actual cash comes only from closed shifts, so while any shift is open the expected cash
        // includes amounts that the actual cash does not.
        foreach (var s in shifts)
        {
            if (s.Status == ShiftStatus.Closed)
            {
                // A closed shift with no stored expected or counted amount adds zero instead of
                // failing.
                expected += s.ExpectedCash ?? 0m;
                actual += s.CountedCash ?? 0m;
            }
            else
            {
                // An open shift has no stored figure yet, so its expected cash is computed in the
                // same transaction.
                var summary = await ShiftService.ComputeAsync(tx, s);
                expected += summary.ExpectedCash;
            }
        }
        report.ExpectedCash = expected;
        report.ActualCash = actual;
        // Variance is the sum of the closed shifts' stored variances, not expected minus actual,
        // so open shifts never add to it.
        report.Variance = shifts.Where(s => s.Status == ShiftStatus.Closed).Sum(s => s.Variance ?? 0m);
        return report;
    }

    /// <summary>Seals the day. Open shifts or open orders block it; a future day cannot be closed.</summary>
    /// <param name="date">The day to close.</param>
    /// <param name="notes">Notes.</param>
    /// <param name="approval">Approval for the close.</param>
    /// <param name="ct">A cancellation token.</param>
    /// <returns>The close record.</returns>
    public async Task<DayClose> CloseDayAsync(DateOnly date, string? notes,
        ApprovalToken? approval = null, CancellationToken ct = default)
    {
        // Checks, sweep, record insert and audit entry share one transaction, so a failure at any
        // step leaves the day unchanged.
        var close = await _core.Store.TransactAsync(async tx =>
        {
            // The business date of the transaction's clock bounds the close, so today and earlier
            // days can be closed.
            if (date > _core.BusinessDate(tx.Now))
                throw new BusinessException("Err.Day.Future");
            // Only a close that has not been reopened blocks; a reopened day can be closed again
            // with a new record.
            if (await tx.AnyAsync<DayClose>(d => d.BusinessDate == date && d.ReopenedAt == null))
                throw new BusinessException("Err.Day.AlreadyClosed");

            // The report is built before the sweep below; the swept orders have no lines, so they
            // would not change its figures.
            var report = await BuildAsync(tx, date);
            if (report.OpenShifts > 0) throw new BusinessException("Err.Day.OpenShifts", report.OpenShifts);
            if (report.OpenOrders > 0) throw new BusinessException("Err.Day.OpenOrders", report.OpenOrders);

            // Approval is checked only after the day passes validation; a null result makes the
            // fields below fall back to the current user.
            var outcome = _core.Auth.Require(approval, "eod.run");

            // Sweep open or held orders that never received a line: cancel them and free
            // any table they still hold, unless another active order sits at it.
            var openOrders = await tx.QueryAsync<Order>(o =>
                o.BusinessDate == date
                && (o.Status == OrderStatus.Open || o.Status == OrderStatus.Held)
                && o.Items.Count == 0);
            // Each empty order gets the same cancellation fields and event that a normal cancel
            // would leave.
            foreach (var empty in openOrders)
            {
                empty.Status = OrderStatus.Cancelled;
                empty.CancelledAt = tx.Now;
                empty.CancelledBy = _core.User.UserId;
                empty.CancelReason = "empty order (end of day)";
                empty.AddEvent("Cancelled", tx.Now, _core.User.UserId, _core.User.Username,
                    OrderNote.Of("EmptyOrder"));
                tx.Update(empty);

                foreach (var tableId in empty.TableIds)
                {
                    var table = await tx.GetAsync<DiningTable>(tableId);
                    // Missing tables and tables that are not Occupied are skipped, since there is
                    // nothing to free.
                    if (table is null || table.Status != TableStatus.Occupied) continue;
                    // The swept order is excluded by Id, because its cancelled status is only
                    // pending in this transaction and a query might still find it Open.
                    var othersActive = await tx.AnyAsync<Order>(o =>
                        o.Id != empty.Id && o.TableIds.Contains(tableId)
                        && (o.Status == OrderStatus.Open || o.Status == OrderStatus.Held));
                    if (!othersActive)
                    {
                        table.Status = TableStatus.Available;
                        table.StatusChangedAt = tx.Now;
                        tx.Update(table);
                    }
                }
            }

            // The number comes from the day_close sequence inside the transaction, so it is only
            // used if the close commits.
            var row = new DayClose
            {
                Number = await _core.Numbers.NextAsync(tx, "day_close"),
                BusinessDate = date,
                ClosedAt = tx.Now,
                ClosedBy = _core.User.UserId,
                ClosedByName = _core.User.FullName,
                ApprovedBy = outcome?.ApproverId ?? _core.User.UserId,
                ApprovedByName = outcome?.ApproverName ?? _core.User.FullName,
                Notes = notes?.Trim(),
                Report = report
            };
            tx.Insert(row);
            // The audit line records net sales, order count and variance as they stood when the
            // day closed.
            await _core.Audit.WriteAsync(tx, new AuditEntry("EndOfDay")
            {
                EntityType = "DayClose",
                EntityId = row.Id,
                EntityRef = row.Number,
                Description =
                    $"{date:yyyy-MM-dd}: net {report.NetSales}, orders {report.OrderCount}, variance {report.Variance}",
                Approval = outcome
            });
            return row;
        }, ct);

        // Published only after the transaction has returned, so listeners never see a close that
        // was rolled back.
        _core.Events.Publish(new ShiftChanged());
        return close;
    }

    /// <summary>Reopens a closed day; needs approval and a reason.</summary>
    public async Task<DayClose> ReopenDayAsync(DateOnly date, string reason,
        ApprovalToken? approval = null, CancellationToken ct = default)
    {
        // The reason is checked before any transaction starts; a blank or whitespace reason is
        // rejected.
        if (string.IsNullOrWhiteSpace(reason)) throw new BusinessException("Err.Reason.Required");
        var close = await _core.Store.TransactAsync(async tx =>
        {
            // Finds the close that is still in force; if the day was never closed or is already
            // reopened, it fails.
            var row = (await tx.QueryAsync<DayClose>(
                    d => d.BusinessDate == date && d.ReopenedAt == null))
                .FirstOrDefault()
                ?? throw new BusinessException("Err.Day.NotClosed");
            // Reopening needs the separate eod.reopen right, checked only once a close record
            // exists.
            var outcome = _core.Auth.Require(approval, "eod.reopen");
            // Setting ReopenedAt is what lets CloseDayAsync close this date again, and the
            // original close data stays on the row.
            row.ReopenedAt = tx.Now;
            row.ReopenedBy = _core.User.UserId;
            row.ReopenedByName = _core.User.FullName;
            row.ReopenApprovedByName = outcome?.ApproverName ?? _core.User.FullName;
            row.ReopenReason = reason.Trim();
            tx.Update(row);
            await _core.Audit.WriteAsync(tx, new AuditEntry("DayReopened")
            {
                EntityType = "DayClose",
                EntityId = row.Id,
                EntityRef = row.Number,
                Description = $"{date:yyyy-MM-dd} reopened",
                Reason = row.ReopenReason,
                Approval = outcome
            });
            return row;
        }, ct);
        // As with closing, listeners hear of the reopen only after its transaction has finished.
        _core.Events.Publish(new ShiftChanged());
        return close;
    }

    /// <summary>All day-close records, newest first.</summary>
    public async Task<List<DayClose>> GetClosesAsync(CancellationToken ct = default)
    {
        // Same permission rule as PreviewAsync.
        if (!_core.Auth.Has("eod.run")) _core.Auth.Demand("cash.view");
        // A null filter loads every close record and sorts them in memory; a day closed, reopened
        // and closed again appears once per close.
        return (await _core.Store.QueryAsync<DayClose>(null, ct))
            .OrderByDescending(d => d.BusinessDate).ToList();
    }
}
