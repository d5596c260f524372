/*
 * Builds a profit-and-loss report over an inclusive business-date range. LoadAsync fills the
 * shared order, sold-order, payment and refund lists that ProfitAndLossAsync reads, so it must run
 * first. ProfitAndLossAsync also queries expenses and waste itself, then emits one labelled amount
 * per row.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Domain.Cash;
using GalreVik.Domain.Common;
using GalreVik.Domain.Customers;
using GalreVik.Domain.Inventory;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Payments;
using GalreVik.Domain.Purchasing;
using GalreVik.Domain.Staff;

namespace GalreVik.Application.Reports;

public sealed partial class ReportService : IReportService
{
    // -------------------------------------------------- shared sold-order query
    private sealed partial class Ctx
    {
        public async Task LoadAsync(CancellationToken ct)
        {
            _orders = await core.Store.QueryAsync<Order>(o => o.BusinessDate >= from && o.BusinessDate <= to, ct);
            // Refunded orders stay in sales; their refund amounts are subtracted later as a
            // separate row.
            _sold = _orders.Where(o => o.Status == OrderStatus.Paid || o.Status == OrderStatus.Completed).ToList();
            _payments = await core.Store.QueryAsync<Payment>(p => p.BusinessDate >= from && p.BusinessDate <= to && p.Status == PaymentStatus.Completed, ct);
            _refunds = await core.Store.QueryAsync<Refund>(r => r.BusinessDate >= from && r.BusinessDate <= to, ct);
        }

        // -------------------------------------------------- profit & loss
        public async Task<ReportResult> ProfitAndLossAsync()
        {
            // Expenses are filtered on Date rather than BusinessDate, and cancelled ones are
            // excluded.
            var expenses = await core.Store.QueryAsync<Expense>(e => e.Date >= from && e.Date <= to && !e.IsCancelled, default);
            var wastes = await core.Store.QueryAsync<WasteRecord>(w => w.BusinessDate >= from && w.BusinessDate <= to, default);

            var r = New(new ReportColumn("Col.Item", ColumnKind.Text), new ReportColumn("Col.Amount", ColumnKind.Money));
            var gross = _sold.Sum(o => o.Subtotal);
            var disc = _sold.Sum(o => o.ItemDiscountTotal + o.OrderDiscountTotal);
            var svc = _sold.Sum(o => o.ServiceCharge);
            var del = _sold.Sum(o => o.DeliveryFee);
            var tax = _sold.Sum(o => o.Tax);
            var totalSales = _sold.Sum(o => o.Total);
            var refunds = _refunds.Sum(x => x.Amount);
            // Order totals and refunds hold their tax whether prices include it or not, so the tax
            // less the refunded tax is removed. For example, sales of 110 with tax 10 and a refund
            // of 11 holding tax 1 give 100 − 10 = 90.
            var netRevenue = totalSales - refunds - (tax - _refunds.Sum(x => x.TaxAmount));
            // Line costs are summed first, then rounded once using _d.
            var cogs = Money.Round(SoldLines.Sum(l => l.UnitCost * l.Quantity), _d);
            var waste = wastes.Sum(w => w.EstimatedCost);
            var opex = expenses.Sum(e => e.Amount);

            r.Rows.Add("Fin.GrossSales", gross);
            // Deductions are shown as negative amounts, while the profit rows are computed from
            // the positive totals.
            r.Rows.Add("Fin.Discounts", -disc);
            r.Rows.Add("Fin.ServiceCharges", svc);
            r.Rows.Add("Fin.DeliveryFees", del);
            r.Rows.Add("Fin.Tax", tax);
            r.Rows.Add("Fin.TotalSales", totalSales);
            r.Rows.Add("Fin.Refunds", -refunds);
            r.Rows.Add("Fin.NetRevenue", netRevenue);
            r.Rows.Add("Fin.Cogs", -cogs);
            r.Rows.Add("Fin.Waste", -waste);
            r.Rows.Add("Fin.GrossProfit", netRevenue - cogs - waste);
            r.Rows.Add("Fin.Expenses", -opex);
            r.Rows.Add("Fin.NetProfit", netRevenue - cogs - waste - opex);
            return r;
        }
    }
}
