/*
 * Builds the sales, item, stock and financial report tables from payments, refunds, sold orders
 * and their lines held by the nested context, plus active menu and inventory items queried from
 * the store. Each method declares its columns through New or NewChart, adds one row per group or
 * record in a fixed order, and returns the table. Percent shares go through Pct against a grand
 * total taken from the same source before the loop. Money values are rounded with Money.Round
 * using _d, and labels such as "Enum.OrderType." plus the enum name are passed on as keys.
 */
using GalreVik.Application.Common;
using GalreVik.Domain.Common;
using GalreVik.Domain.Inventory;
using GalreVik.Domain.Menu;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Payments;

namespace GalreVik.Application.Reports;

public sealed partial class ReportService : IReportService
{
	private sealed partial class Ctx
	{
    public ReportResult SalesByPaymentMethod()
    {
        var data = NewChart(0, 2,
            new ReportColumn("Col.Method", ColumnKind.Text),
            new ReportColumn("Col.Count", ColumnKind.Integer, true),
            new ReportColumn("Col.Amount", ColumnKind.Money, true),
            new ReportColumn("Col.Refunds", ColumnKind.Money, true),
            new ReportColumn("Col.Net", ColumnKind.Money, true),
            new ReportColumn("Col.Share", ColumnKind.Percent));
        // The grand total spans every payment, so the shares across all rows add up to the whole
        // payment amount.
        var total = _payments.Sum(p => p.Amount);
        foreach (var g in _payments.GroupBy(p => p.MethodCode).OrderByDescending(g => g.Sum(p => p.Amount)))
        {
            var amount = g.Sum(p => p.Amount);
            // Refunds are matched to a payment group only by method code, so a method that has
            // refunds but no payments gets no row. For example, payments of 300 and refunds of 50
            // give a net of 250.
            var refunds = _refunds.Where(x => x.MethodCode == g.Key).Sum(x => x.Amount);
            data.Rows.Add(Name(g.First().MethodNameEn, g.First().MethodNameAr), g.Count(), amount, refunds, amount - refunds, Pct(amount, total));
        }
        return data;
    }

    public ReportResult SalesByOrderType()
    {
        var data = NewChart(0, 2,
            new ReportColumn("Col.OrderType", ColumnKind.Text),
            new ReportColumn("Col.Orders", ColumnKind.Integer, true),
            new ReportColumn("Col.Total", ColumnKind.Money, true),
            new ReportColumn("Col.AverageOrder", ColumnKind.Money),
            new ReportColumn("Col.Share", ColumnKind.Percent));
        var grand = _sold.Sum(o => o.Total);
        // Rows follow the enum order of the order type rather than the size of each group.
        foreach (var g in _sold.GroupBy(o => o.Type).OrderBy(g => g.Key))
        {
            var total = g.Sum(o => o.Total);
            // GroupBy never yields an empty group, so the division is safe. For example, 3 orders
            // totalling 100 give an average of 33.33 after Money.Round.
            data.Rows.Add("Enum.OrderType." + g.Key, g.Count(), total, Money.Round(total / g.Count(), _d), Pct(total, grand));
        }
        return data;
    }

    public ReportResult BestSelling(bool best)
    {
        var data = NewChart(1, 2,
            new ReportColumn("Col.Rank", ColumnKind.Integer),
            new ReportColumn("Col.Item", ColumnKind.Text),
            new ReportColumn("Col.Quantity", ColumnKind.Number, true),
            new ReportColumn("Col.Net", ColumnKind.Money, true));
        var rank = 1;
        // Lines are ranked by total quantity across all of their sales, and only the first 50
        // items are kept. Ties keep the order in which the groups were first seen.
        foreach (var g in SoldLines.GroupBy(l => l.MenuItemId).OrderByDescending(g => g.Sum(l => l.Quantity)).Take(50))
        {
            data.Rows.Add(rank++, Name(g.First().NameEn, g.First().NameAr), g.Sum(l => l.Quantity), g.Sum(l => l.NetAmount));
        }
        return data;
    }

    public async Task<ReportResult> SlowMovingAsync()
    {
        var items = await core.Store.QueryAsync<MenuItem>(i => i.IsActive);
        // Active items with no sold lines are absent from this dictionary, and GetValueOrDefault
        // reads them as zero, so unsold items sort first.
        var sold = SoldLines.GroupBy(l => l.MenuItemId).ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity));
        var data = New(
            new ReportColumn("Col.Item", ColumnKind.Text),
            new ReportColumn("Col.Quantity", ColumnKind.Number),
            new ReportColumn("Col.Price", ColumnKind.Money));
        // Ties on quantity are broken by English name, so the 50 rows come out the same on every
        // run.
        foreach (var i in items.OrderBy(i => sold.GetValueOrDefault(i.Id)).ThenBy(i => i.NameEn).Take(50))
        {
            data.Rows.Add(Name(i.NameEn, i.NameAr), sold.GetValueOrDefault(i.Id), i.Price);
        }
        return data;
    }

    public ReportResult ItemProfitability()
    {
        var data = NewChart(0, 4,
            new ReportColumn("Col.Item", ColumnKind.Text),
            new ReportColumn("Col.Quantity", ColumnKind.Number, true),
            new ReportColumn("Col.Net", ColumnKind.Money, true),
            new ReportColumn("Col.Cost", ColumnKind.Money, true),
            new ReportColumn("Col.Margin", ColumnKind.Money, true),
            new ReportColumn("Col.MarginPct", ColumnKind.Percent));
        // Groups are formed per item and variant pair, so each variant of the same item gets its
        // own row. Groups are sorted by margin, computed here without rounding.
        foreach (var g in SoldLines.GroupBy(l => (l.MenuItemId, l.VariantId))
                     .OrderByDescending(g => g.Sum(l => l.NetAmount - l.UnitCost * l.Quantity)))
        {
            var net = g.Sum(l => l.NetAmount);
            // For example, a unit cost of 3 on 4 units gives a cost of 12, and a net of 20 then
            // gives a margin of 8, which is 40% of net.
            var cost = Money.Round(g.Sum(l => l.UnitCost * l.Quantity), _d);
            data.Rows.Add(g.First().DisplayName(arabic), g.Sum(l => l.Quantity), net, cost, net - cost, Pct(net - cost, net));
        }
        return data;
    }

    public async Task<ReportResult> CurrentStockAsync(bool lowOnly)
    {
        var items = await core.Store.QueryAsync<InventoryItem>(i => i.IsActive);
        var data = New(
            new ReportColumn("Col.Sku", ColumnKind.Text),
            new ReportColumn("Col.Item", ColumnKind.Text),
            new ReportColumn("Col.Type", ColumnKind.Text),
            new ReportColumn("Col.Quantity", ColumnKind.Number),
            new ReportColumn("Col.Unit", ColumnKind.Text),
            new ReportColumn("Col.MinQuantity", ColumnKind.Number),
            new ReportColumn("Col.AvgCost", ColumnKind.Money),
            new ReportColumn("Col.Value", ColumnKind.Money, true),
            new ReportColumn("Col.Status", ColumnKind.Text));
        // When lowOnly is false, every active item passes the filter. When it is true, only items
        // flagged as low or out of stock are kept.
        foreach (var i in items.Where(i => !lowOnly || i.IsLow || i.IsOut).OrderBy(i => i.NameEn))
        {
            // A negative quantity is clamped to zero for the value column only, while the raw
            // quantity is still shown. The status checks out of stock before low stock.
            data.Rows.Add(i.Sku, Name(i.NameEn, i.NameAr), "Enum.InventoryItemType." + i.Type, i.Quantity, i.UnitCode,
                i.MinQuantity, i.AverageCost, Money.Round(Math.Max(0, i.Quantity) * i.AverageCost, _d), i.IsOut ? "Stock.Out" : i.IsLow ? "Stock.Low" : "Stock.Ok");
        }
        return data;
    }

    public async Task<ReportResult> ValuationAsync()
    {
        var items = await core.Store.QueryAsync<InventoryItem>(i => i.IsActive);
        var data = NewChart(0, 2,
            new ReportColumn("Col.Type", ColumnKind.Text),
            new ReportColumn("Col.Items", ColumnKind.Integer, true),
            new ReportColumn("Col.Value", ColumnKind.Money, true),
            new ReportColumn("Col.Share", ColumnKind.Percent));
        // The grand total is left unrounded while each group value is rounded, so the shares can
        // differ slightly from value divided by the sum of the rows.
        var grand = items.Sum(i => Math.Max(0, i.Quantity) * i.AverageCost);
        foreach (var g in items.GroupBy(i => i.Type).OrderBy(g => g.Key))
        {
            // The same clamp is applied as in CurrentStockAsync, so a row here matches the Value
            // column totalled over items of that type.
            var value = Money.Round(g.Sum(i => Math.Max(0, i.Quantity) * i.AverageCost), _d);
            data.Rows.Add("Enum.InventoryItemType." + g.Key, g.Count(), value, Pct(value, grand));
        }
        return data;
    }

    // ---------------- Financial ----------------

    public ReportResult Refunds()
    {
        var data = New(
            new ReportColumn("Col.DateTime", ColumnKind.DateTime),
            new ReportColumn("Col.Number", ColumnKind.Text),
            new ReportColumn("Col.Order", ColumnKind.Text),
            new ReportColumn("Col.Items", ColumnKind.Text),
            new ReportColumn("Col.Method", ColumnKind.Text),
            new ReportColumn("Col.Reason", ColumnKind.Text),
            new ReportColumn("Col.Employee", ColumnKind.Text),
            new ReportColumn("Col.AuthorizedBy", ColumnKind.Text),
            new ReportColumn("Col.Amount", ColumnKind.Money, true));
        // Refunds are listed newest first, one row per refund, whatever their method or order.
        foreach (var r in _refunds.OrderByDescending(x => x.CreatedAt))
        {
            // Each refund line becomes text such as "2x Name", with up to two decimals on the
            // quantity, and the parts are joined with commas into one cell.
            data.Rows.Add(r.CreatedAt, r.Number, r.OrderNumber, string.Join(", ", r.Lines.Select(l => $"{l.Quantity:0.##}x {Name(l.NameEn, l.NameAr)}")),
                Name(r.MethodNameEn, r.MethodNameAr), r.Reason, r.RequestedByName, r.AuthorizedByName, r.Amount);
        }
        return data;
    }

    public ReportResult Discounts()
    {
        var data = New(
            new ReportColumn("Col.Date", ColumnKind.Date),
            new ReportColumn("Col.Order", ColumnKind.Text),
            new ReportColumn("Col.Target", ColumnKind.Text),
            new ReportColumn("Col.Discount", ColumnKind.Text),
            new ReportColumn("Col.Reason", ColumnKind.Text),
            new ReportColumn("Col.Employee", ColumnKind.Text),
            new ReportColumn("Col.AuthorizedBy", ColumnKind.Text),
            new ReportColumn("Col.Amount", ColumnKind.Money, true));
        foreach (var o in _sold.OrderByDescending(o => o.CreatedAt))
        {
            // An order-level discount gets its own row, with the "Col.Order" key as its target.
            // Discounts with a zero amount are skipped.
            if (o.Discount is { Amount: > 0 } d)
            {
                data.Rows.Add(o.BusinessDate, o.Number, "Col.Order", Describe(d), d.Reason ?? d.ReasonCode, o.CashierName, d.AuthorizedByName, d.Amount);
            }
            // Line-level discounts follow the order row. Only active items are included, and the
            // filter ensures Discount is not null, which makes the ! operators below valid.
            foreach (var l in o.ActiveItems.Where(l => l.Discount is { Amount: > 0 }))
            {
                data.Rows.Add(o.BusinessDate, o.Number, l.DisplayName(arabic), Describe(l.Discount!), l.Discount!.Reason ?? l.Discount.ReasonCode, o.CashierName,
                    l.Discount.AuthorizedByName, l.Discount.Amount);
            }
        }
        return data;
    }

    /// <summary>
    /// A percent discount of 12.5 shows as "12.5%". Any other kind shows the raw value with up to
    /// three decimals, for example "2.5".
    /// </summary>
    private static string Describe(DiscountInfo d) => d.Kind == DiscountKind.Percent ? $"{d.Value:0.##}%" : d.Value.ToString("0.###");
	}
}
