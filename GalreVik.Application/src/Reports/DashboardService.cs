/*
 * Builds one snapshot of the day's trading. It checks the permission first, then loads today's and
 * yesterday's orders plus every draft or open order, along with posted payments, refunds, active
 * tables, unfinished kitchen tickets, active stock, open shifts and undelivered deliveries. Sales
 * figures use only orders that pass Counted. Open-order, void and yesterday figures are filtered
 * from the same loaded order list.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Application.Cash;
using GalreVik.Application.Common;
using GalreVik.Domain.Cash;
using GalreVik.Domain.Customers;
using GalreVik.Domain.Inventory;
using GalreVik.Domain.Kitchen;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Payments;
using GalreVik.Domain.Settings;
using GalreVik.Domain.Tables;

namespace GalreVik.Application.Reports;

public sealed class DashboardService(ServiceCore core) : IDashboardService
{
    private readonly ServiceCore Core = core;

    public async Task<DashboardData> GetAsync(CancellationToken ct = default)
    {
        // Runs before any query, so nothing is loaded for a caller that Demand rejects.
        Core.Auth.Demand("dashboard.view");
        var today = Core.BusinessDate();
        var yesterday = today.AddDays(-1);

        // Draft and open orders load whatever their business date, so OpenOrders also counts
        // orders carried over from earlier days.
        var orders = await Core.Store.QueryAsync<Order>(
            o => o.BusinessDate == today || o.BusinessDate == yesterday
                 || o.Status == OrderStatus.Open, ct);
        // Sales, order count, guests, discounts, hourly sales and top items all come from this
        // list.
        var sold = orders.Where(o => o.BusinessDate == today && Counted(o)).ToList();
        var payments = await Core.Store.QueryAsync<Payment>(
            p => p.BusinessDate == today && p.Status == PaymentStatus.Completed, ct);
        var refunds = await Core.Store.QueryAsync<Refund>(r => r.BusinessDate == today, ct);
        var tables = await Core.Store.QueryAsync<DiningTable>(t => t.IsActive, ct);
        var tickets = await Core.Store.QueryAsync<KitchenTicket>(
            t => t.Status != KitchenState.Ready && t.Status != KitchenState.Completed && t.Status != KitchenState.Cancelled, ct);
        var stock = await Core.Store.QueryAsync<InventoryItem>(i => i.IsActive, ct);
        var shifts = await Core.Store.QueryAsync<CashShift>(s => s.Status == ShiftStatus.Open, ct);
        var deliveries = await Core.Store.QueryAsync<Delivery>(
            d => d.Status != DeliveryStatus.Delivered && d.Status != DeliveryStatus.Cancelled, ct);

        // Only the open shift on this session's terminal gets an expected-cash figure, computed in
        // its own transaction. With no such shift, ExpectedCash stays null rather than zero.
        var current = shifts.FirstOrDefault(s => s.TerminalId == Core.Session.TerminalId);
        decimal? expected = null;
        if (current is not null)
        {
            var summary = await Core.Store.TransactAsync(tx => ShiftService.ComputeAsync(tx, current), ct);
            expected = summary.ExpectedCash;
        }

        var now = Core.Clock.Now;
        var sales = sold.Sum(o => o.Total);
        _ = Core.Settings.Current<PaymentMethodsSettings>().Methods;
        // AverageOrder is Core.Round of sales over the order count, so 250 across 3 orders gives
        // Round(83.33…), and it is 0 when there are no orders. A ticket is late once its age in
        // minutes exceeds the larger of the POS late limit and twice its own expected minutes:
        // with a 15-minute limit, a 10-minute dish turns late after 20 minutes. Voids adds today's
        // void lines to today's cancelled orders. Hourly sales are grouped by paid time, falling
        // back to creation time. TopItems keeps the five highest quantities.
        return new DashboardData
        {
            BusinessDate = today,
            Sales = sales,
            Orders = sold.Count,
            AverageOrder = sold.Count == 0 ? 0 : Core.Round(sales / sold.Count),
            Guests = sold.Sum(o => o.Guests),
            OpenOrders = orders.Count(o => o.Status == OrderStatus.Open && o.Items.Count > 0),
            OpenTables = tables.Count(t => t.Status == TableStatus.Occupied),
            TotalTables = tables.Count,
            KitchenActive = tickets.Count,
            KitchenLate = tickets.Count(t => (now - t.CreatedAt).TotalMinutes
                > Math.Max(Core.Pos.KitchenLateMinutes, t.ExpectedMinutes * 2)),
            LowStock = stock.Count(i => i.IsLow),
            OutOfStock = stock.Count(i => i.IsOut),
            Refunds = refunds.Count,
            RefundAmount = refunds.Sum(r => r.Amount),
            Voids = orders.Where(o => o.BusinessDate == today).SelectMany(o => o.Items).Count(i => i.Status == OrderLineStatus.Voided)
                    + orders.Count(o => o.BusinessDate == today && o.Status == OrderStatus.Cancelled),
            Discounts = sold.Sum(o => o.ItemDiscountTotal + o.OrderDiscountTotal),
            PendingDeliveries = deliveries.Count(d => orders.Any(o => o.Id == d.OrderId && o.Items.Count > 0)
                                                       || d.Status != DeliveryStatus.Preparing),
            CurrentShift = current,
            ExpectedCash = expected,
            OpenShifts = shifts.Select(s => (OpenedBy: s.OpenedByName, Register: s.TerminalName, Since: s.OpenedAt)).ToList(),
            Hourly = sold
                .GroupBy(o => (o.PaidAt ?? o.CreatedAt).Hour)
                .Select(g => (Hour: g.Key, Amount: g.Sum(o => o.Total)))
                .OrderBy(x => x.Hour).ToList(),
            TopItems = sold.SelectMany(o => o.ActiveItems).GroupBy(l => l.MenuItemId)
                .Select(g => (g.First().NameEn, g.First().NameAr, Qty: g.Sum(l => l.Quantity), Amount: g.Sum(l => l.NetAmount)))
                .OrderByDescending(x => x.Qty).Take(5).ToList(),
            ByMethod = payments.GroupBy(p => p.MethodCode)
                .Select(g => (g.First().MethodNameEn, g.First().MethodNameAr, Amount: g.Sum(p => p.Amount)))
                .OrderByDescending(x => x.Amount).ToList(),
            YesterdaySales = orders.Where(o => o.BusinessDate == yesterday && Counted(o)).Sum(o => o.Total),
        };
    }

    /// <summary>
    /// An order counts as a sale only when its payment state is Paid and its status is Paid or
    /// Completed, so a fully paid order that is still open is left out.
    /// </summary>
    internal static bool Counted(Order o) =>
        o.PaymentState == PaymentState.Paid
        && (o.Status == OrderStatus.Paid || o.Status == OrderStatus.Completed);
}
