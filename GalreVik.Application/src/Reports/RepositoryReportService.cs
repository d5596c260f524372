/*
 * Builds report figures from repository data. Most reports pass orders through the same
 * paid-and-finished filter, so sales totals agree across reports. Collections come from settled
 * payment records, and refunds from refund records dated in the range. Waste figures use the cost
 * stored on each waste record. Item sales and gross margin are delegated to the gross-margin
 * service, and inventory variance to the inventory service. Every range is half-open: an entry
 * dated exactly at From is counted, one dated exactly at To is not.
 */
using GalreVik.Application.Common.Reporting;
using GalreVik.Application.Finance;
using GalreVik.Application.Inventory;
using GalreVik.Application.Menus;
using GalreVik.Application.Persistence;
using GalreVik.Application.Purchasing;
using GalreVik.Domain.Accounting;
using GalreVik.Domain.Audit;
using GalreVik.Domain.Cash;
using GalreVik.Domain.Common;
using GalreVik.Domain.Customers;
using GalreVik.Domain.Inventory;
using GalreVik.Domain.Loyalty;
using GalreVik.Domain.Menu;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Payments;
using GalreVik.Domain.Security;
using GalreVik.Domain.Staff;

namespace GalreVik.Application.Reports;

/// <summary>
/// Every report computed from live store data (orders, payments, expenses…). Reports are composed
/// from the documented separation of concerns: sales = business documents (orders minus voids);
/// collections = payment records; expenses = cash flow — they are never mixed. Nothing is mock.
/// </summary>
public sealed partial class ReportService : IReportService
{
    /// <summary>
    /// Shared unit of work. Every report reads its orders, payments, refunds, expenses and lookup
    /// tables through it.
    /// </summary>
    private readonly IUnitOfWork _work;
    private readonly IInventoryService _inventory;
    /// <summary>
    /// Handles item-level sales and margin rows, so ItemSalesAsync, TopItemsAsync and
    /// GrossMarginAsync all produce their rows the same way.
    /// </summary>
    private readonly IGrossMarginService _grossMargin;

    public ReportService(IUnitOfWork work, IInventoryService inventory, IGrossMarginService? grossMargin = null)
    {
        _work = work;
        _inventory = inventory;
        // When no margin service is injected, one is built from the same inventory service and
        // unit of work, so both read the same data.
        _grossMargin = grossMargin ?? new GrossMarginService(inventory, work);
    }

    private async Task<List<Order>> OrdersAsync(DateRange range, CancellationToken ct)
    {
        // GetOrdersAsync is called with a null filter, and the date filter is applied in memory
        // afterwards. CreatedAt must fall on or after From and strictly before To.
        var orders = await _work.Orders.GetOrdersAsync(null, ct);
        return orders.Where(o => o.CreatedAt >= range.From && o.CreatedAt < range.To).ToList();
    }

    /// <summary>Paid, non-void business-document orders in range (open slips are NOT sales).</summary>
    private static IEnumerable<Order> Sales(IEnumerable<Order> orders) =>
        orders.Where(o => o.PaymentState == PaymentState.Paid &&
                          (o.Status == OrderStatus.Closed || o.Status == OrderStatus.ServedPendingPayment));

    public async Task<SalesSummaryReport> SalesSummaryAsync(DateRange range, CancellationToken ct = default)
    {
        // Only orders that are paid and closed or served-pending-payment count here. Open or
        // unpaid orders in the range add nothing to Gross, Discounts or Total.
        var sales = Sales(await OrdersAsync(range, ct)).ToList();
        // Payments are selected by their own dates, not by their order's. An order created before
        // the range but settled inside it still adds to Collected, so Collected and Total can
        // differ.
        var payments = await _work.Orders.GetPaymentsAsync(range, ct);
        var refunds = await _work.Repository<Refund>().QueryAsync(
            r => r.CreatedAt >= range.From && r.CreatedAt < range.To, ct);
        // Discounts combine item-level and order-level discounts. Collected counts only payments
        // in Settled status, and Refunded sums every refund created in the range whatever its
        // state.
        return new SalesSummaryReport
        {
            Range = range, OrderCount = sales.Count,
            Gross = sales.Sum(o => o.Subtotal),
            Discounts = sales.Sum(o => o.ItemDiscountTotal + o.OrderDiscountTotal),
            ServiceCharge = sales.Sum(o => o.ServiceCharge),
            DeliveryRevenue = sales.Sum(o => o.DeliveryFee),
            Tax = sales.Sum(o => o.Tax),
            Total = sales.Sum(o => o.Total),
            Collected = payments.Where(p => p.Status == GalreVik.Domain.Payments.PaymentStatus.Settled).Sum(p => p.Amount),
            Refunded = refunds.Sum(r => r.Amount)
        };
    }

    /// <summary>Gross sales in range, overall and per order type (dine-in / delivery split).</summary>
    public async Task<(decimal Total, Dictionary<OrderType, decimal> ByType)> SalesByTypeAsync(
        DateRange range, CancellationToken ct = default)
    {
        // The per-type amounts add up to the overall total, because both are summed over the same
        // filtered list. Order types with no sales get no dictionary entry.
        var sales = Sales(await OrdersAsync(range, ct)).ToList();
        return (sales.Sum(o => o.Total),
            sales.GroupBy(o => o.Type).ToDictionary(g => g.Key, g => g.Sum(o => o.Total)));
    }

    /// <summary>Gross sales in range per branch (key = branch id; Guid.Empty for orders without a branch).</summary>
    public async Task<Dictionary<Guid, decimal>> SalesByBranchAsync(DateRange range, CancellationToken ct = default)
        => Sales(await OrdersAsync(range, ct)).GroupBy(o => o.BranchId ?? Guid.Empty)
            .ToDictionary(g => g.Key, g => g.Sum(o => o.Total));

    /// <summary>
    /// A null limit asks the margin service for every item rather than a top-N slice.
    /// </summary>
    public async Task<IReadOnlyList<ItemSalesRow>> ItemSalesAsync(DateRange range, CancellationToken ct = default)
        => await _grossMargin.ItemSalesWithCostsAsync(range, limit: null, ct);

    /// <summary>
    /// Gross sales and per-type order counts for one calendar day (from UTC midnight), matching
    /// the same paid business-document rule used by timeline/sales reports.
    /// </summary>
    public async Task<(decimal Sales, int DineInOrders, int DeliveryOrders, int TotalOrders)>
        GetDailySalesMetricsAsync(DateTime dayDate, CancellationToken ct = default)
    {
        // Only the calendar date of dayDate is used, so its time of day is dropped. The start and
        // end are built from that date's year, month and day with UTC kind.
        var day = dayDate.Date;
        // For example, 2 March at 15:40 becomes a range from 00:00:00.000 to 23:59:59.999 UTC on 2
        // March. Because the upper bound is exclusive, an order stamped exactly at 23:59:59.999
        // falls outside it.
        var range = new DateRange(new DateTime(day.Year, day.Month, day.Day, 0, 0, 0, DateTimeKind.Utc),
                                  new DateTime(day.Year, day.Month, day.Day, 23, 59, 59, 999, DateTimeKind.Utc));
        var sales = Sales(await OrdersAsync(range, ct)).ToList();
        // Order types other than dine-in and delivery are left out of both counts but still appear
        // in TotalOrders. So TotalOrders can be larger than DineInOrders plus DeliveryOrders.
        var dineIn = sales.Count(o => o.Type == OrderType.DineIn);
        var deliveryOrders = sales.Count(o => o.Type == OrderType.Delivery);
        return (sales.Sum(o => o.Total), dineIn, deliveryOrders, sales.Count);
    }

    public async Task<IReadOnlyList<CategorySalesRow>> CategorySalesAsync(DateRange range, CancellationToken ct = default)
    {
        // Only Active lines are counted, so lines with any other status add nothing to category
        // revenue or quantity.
        var items = Sales(await OrdersAsync(range, ct)).SelectMany(o => o.Items)
            .Where(i => i.Status == OrderLineStatus.Active).ToList();
        var menuItems = await _work.Repository<GalreVik.Domain.Menu.MenuItem>().AllAsync(ct);
        // Maps each menu item to its category. A sold line whose menu item no longer exists falls
        // into the Guid.Empty group.
        var byId = menuItems.ToDictionary(m => m.Id, m => m.CategoryId);
        var cats = (await _work.Repository<GalreVik.Domain.Menu.MenuCategory>().AllAsync(ct))
            .ToDictionary(c => c.Id, c => c.Name.Text("ar"));
        // A group whose key matches no category is labelled with the Arabic "unassigned" text.
        // Category names are also taken in Arabic. Rows are sorted with the highest revenue first.
        return items.GroupBy(i => byId.TryGetValue(i.MenuItemId, out var c) ? c : Guid.Empty)
            .Select(g => new CategorySalesRow(cats.TryGetValue(g.Key, out var n) ? n : MenuText.Unassigned("ar"),
                g.Sum(i => i.LineTotal), g.Sum(i => i.Quantity)))
            .OrderByDescending(r => r.Revenue).ToList();
    }

    /// <summary>
    /// Live gross-margin report (MVP_AUX_GROSS_MARGIN_V1) — (revenue − COGS) per item from the
    /// immutable cost snapshot the order line froze at sale. NEVER cascades: a stock transaction
    /// or a cost correction leaves every historical row byte-for-byte unchanged.
    /// </summary>
    public async Task<IReadOnlyList<MarginRow>> GrossMarginAsync(DateRange range, CancellationToken ct = default)
        => await _grossMargin.GrossMarginAsync(range, limit: null, ct);

    /// <summary>
    /// Waste value by reason code for the cost report (MVP_AUX_COST_REPORTS_V1). Costs are the
    /// snapshot on the waste record (stock value), and cost-only records are included — the same
    /// basis as the closure check's waste total, so the two columns reconcile.
    /// </summary>
    public async Task<(decimal Total, IReadOnlyList<CostLineRow> ByReason)> WasteCostByReasonAsync(
        DateRange range, CancellationToken ct = default)
    {
        var wastes = await _inventory.GetWasteAsync(range, ct);
        // Maps each waste reason code to its English text. ToDictionary throws if two entries
        // share a code.
        var reasons = (await _work.Repository<LocalText>().QueryAsync(
                x => x.Catalog == LocalTextCatalog.WasteReason, ct))
            .ToDictionary(x => x.Code, x => x.En);
        // A reason with English text is labelled "text (code)". A reason without text is labelled
        // with the bare code. Each row holds the summed EstimatedCost and the number of waste
        // records.
        var byReason = wastes.GroupBy(w => w.ReasonCode)
            .Select(g => new CostLineRow(
                reasons.TryGetValue(g.Key, out var en) ? $"{en} ({g.Key})" : g.Key,
                g.Sum(w => w.EstimatedCost), g.Count()))
            .OrderByDescending(r => r.Cost).ToList();
        // The total is summed from the grouped rows, so it always equals the sum of the rows
        // shown.
        return (byReason.Sum(r => r.Cost), byReason);
    }

    /// <summary>
    /// Movement-validation inventory variance (shrinkage) by item in a range
    /// (MVP_INV_MOVEMENT_VALIDATION_V1) — the same <c>Item − ItemSalesTheoretical</c> row the
    /// end-of-day report shows, without re-planning the day.
    /// </summary>
    public async Task<IReadOnlyList<InventoryVarianceRow>> InventoryVarianceAsync(
        DateRange range, CancellationToken ct = default)
        => await _inventory.InventoryVarianceAsync(range, ct);

    /// <summary>Top items by line revenue (MVP_END_OF_DAY_REPORT_V1 — true top items, not the order-level view).</summary>
    public async Task<IReadOnlyList<ItemSalesRow>> TopItemsAsync(DateRange range, int count = 5, CancellationToken ct = default)
        => await _grossMargin.ItemSalesWithCostsAsync(range, count, ct);

    public async Task<(decimal Sales, decimal Payments, decimal Discounts, decimal Refunds, decimal Tax, decimal ServiceCharge)>
        CashPerformanceAsync(DateRange range, CancellationToken ct = default)
    {
        // Uses the same filtered sales and settled-payment rules as SalesSummaryAsync, so the two
        // reports produce matching figures for the same range.
        var orders = await OrdersAsync(range, ct);
        var sales = Sales(orders).ToList();
        var payments = await _work.Orders.GetPaymentsAsync(range, ct);
        var refunds = await _work.Repository<Refund>().QueryAsync(
            r => r.CreatedAt >= range.From && r.CreatedAt < range.To, ct);
        return (sales.Sum(o => o.Total),
            payments.Where(p => p.Status == GalreVik.Domain.Payments.PaymentStatus.Settled).Sum(p => p.Amount),
            sales.Sum(o => o.ItemDiscountTotal + o.OrderDiscountTotal),
            refunds.Sum(r => r.Amount), sales.Sum(o => o.Tax), sales.Sum(o => o.ServiceCharge));
    }

    public async Task<IReadOnlyList<PaymentMethodRow>> PaymentsByMethodAsync(DateRange range, CancellationToken ct = default)
    {
        // Payments that are not settled are dropped before grouping. The method enum's ToString()
        // becomes the row label, and rows are sorted by amount, largest first.
        var payments = (await _work.Orders.GetPaymentsAsync(range, ct))
            .Where(p => p.Status == GalreVik.Domain.Payments.PaymentStatus.Settled).ToList();
        var refunds = await _work.Repository<Refund>().QueryAsync(
            r => r.CreatedAt >= range.From && r.CreatedAt < range.To, ct);
        return payments.GroupBy(p => p.Method).Select(g => new PaymentMethodRow(g.Key.ToString(), g.Sum(p => p.Amount)))
            .OrderByDescending(r => r.Amount).ToList();
    }

    /// <summary>
    /// Waste here adds two sources: stock waste records, and expenses whose category code is
    /// exactly "WASTE".
    /// </summary>
    public async Task<(decimal Waste, Dictionary<string, decimal> ByReason)> WasteAndExpensesAsync(DateRange range, CancellationToken ct = default)
    {
        var wastes = await _inventory.GetWasteAsync(range, ct);
        var expenses = await _work.Repository<Expense>().QueryAsync(
            e => e.ExpenseDate >= range.From && e.ExpenseDate < range.To, ct);
        // ByReason covers only the waste records. When WASTE expenses exist, the headline figure
        // is larger than the sum of the dictionary values. For example, waste records of 40 and 10
        // plus a WASTE expense of 25 give 75, while ByReason sums to 50.
        return (wastes.Sum(w => w.EstimatedCost) + expenses.Where(e => e.CategoryCode == "WASTE").Sum(e => e.Amount),
            wastes.GroupBy(w => w.ReasonCode).ToDictionary(g => g.Key, g => g.Sum(w => w.EstimatedCost)));
    }

    /// <summary>
    /// Waste-caused inventory shrinkage (MVP_INV_SHRINKAGE_V1): waste records grouped by item,
    /// valued at the historical cost the record froze at waste time — revaluing an item's
    /// average cost never re-prices existing shrinkage. Most impactful item first.
    /// </summary>
    public async Task<IReadOnlyList<ShrinkageRow>> ShrinkageByItemAsync(DateRange range, CancellationToken ct = default)
    {
        var wastes = await _inventory.GetWasteAsync(range, ct);
        var items = await _work.Repository<InventoryItem>().AllAsync(ct);
        // Items are keyed by their Entity Id so that waste records can be matched to their item by
        // InventoryItemId.
        var byId = items.ToDictionary(i => ((Entity)i).Id);
        return wastes.GroupBy(w => w.InventoryItemId).Select(g =>
        {
            // If the item no longer exists, the row falls back to the first eight characters of
            // the item id as its name and to "unit" as its unit.
            var item = byId.GetValueOrDefault(g.Key);
            return new ShrinkageRow(
                g.Key,
                item?.Name.Text("ar") ?? g.Key.ToString()[..8],
                item is null ? "unit" : UnitCodes.SymbolOrCode(item.Unit),
                g.Sum(w => w.Quantity),
                g.Sum(w => w.EstimatedCost),
                g.Count());
        }).OrderByDescending(r => r.TotalCost).ToList();
    }

    /// <summary>
    /// Waste cost by stock group (MVP_INV_GROUPING_V1): waste records valued at their historical
    /// cost snapshot (immune to later cost revaluation) joined to the item's current stock group;
    /// ungrouped items roll into a "بدون مجموعة" bucket.
    /// </summary>
    public async Task<IReadOnlyList<WasteGroupRow>> WasteByGroupAsync(DateRange range, CancellationToken ct = default)
    {
        var wastes = await _inventory.GetWasteAsync(range, ct);
        // The group is read from the item's current GroupCode, while the cost comes from the waste
        // record's stored cost. Moving an item to another group therefore moves its past waste
        // into the new group.
        var items = (await _work.Repository<InventoryItem>().AllAsync(ct))
            .ToDictionary(i => ((Entity)i).Id);
        var groups = (await _work.Repository<StockGroup>().AllAsync(ct))
            .ToDictionary(g => g.Code, g => g.Name.Text("ar"));
        // Waste for an unknown item and waste for an item with no group both fall under the null
        // key. A group code with no matching stock group is also given a null label, but its rows
        // stay separate from the null-key group.
        return wastes.GroupBy(w => items.TryGetValue(w.InventoryItemId, out var it) ? it.GroupCode : null)
            .Select(g => new WasteGroupRow(
                g.Key is not null && groups.TryGetValue(g.Key, out var n) ? n : null,
                g.Sum(w => w.EstimatedCost),
                g.Sum(w => w.Quantity),
                g.Count()))
            .OrderByDescending(r => r.Cost).ToList();
    }
}
