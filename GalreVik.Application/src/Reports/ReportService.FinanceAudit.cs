/*
 * Builds the restaurant report tables inside the nested Ctx context, each method creating a result
 * with New or NewChart, adding one object array per row in column order, and returning it. The
 * day-based reports group the sold orders in _sold by BusinessDate, while the void report walks
 * every order in _orders. Authorizations and supplier balances query core.Store directly, and food
 * cost comes from the recipe service passed in. Menu and supplier display names go through Name.
 */
using GalreVik.Domain.Audit;
using GalreVik.Domain.Common;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Purchasing;
using GalreVik.Application.Inventory;

namespace GalreVik.Application.Reports;

public sealed partial class ReportService : IReportService
{
    private sealed partial class Ctx
    {
        /** Sales tax per business day, net of refunded tax. */
        public ReportResult Tax()
        {
            var result = New(new[]
            {
                new ReportColumn("Col.Date", ColumnKind.Date),
                new ReportColumn("Col.Orders", ColumnKind.Integer, true),
                new ReportColumn("Col.Taxable", ColumnKind.Money, true),
                new ReportColumn("Col.Tax", ColumnKind.Money, true),
                new ReportColumn("Col.RefundedTax", ColumnKind.Money, true),
                new ReportColumn("Col.NetTax", ColumnKind.Money, true),
            });
            // Only business dates with at least one sold order get a row, so refunds dated on a
            // day with no sales never appear in this table.
            foreach (var g in _sold.GroupBy(o => o.BusinessDate).OrderBy(g => g.Key))
            {
                // Refunds are matched to the group by business date, not by order, so a refund
                // counts on the day it was recorded.
                var refundedTax = _refunds
                    .Where(x => x.BusinessDate == g.Key)
                    .Sum(x => x.TaxAmount);
                var tax = g.Sum(o => o.Tax);
                // Taxable sums only the active lines with TaxRate above zero. NetTax is tax minus
                // refunded tax, for example 150 minus 20 gives 130.
                result.Rows.Add(new object[]
                {
                    g.Key,
                    g.Count(),
                    g.Sum(o => o.ActiveItems.Where(i => i.TaxRate > 0)
                        .Sum(i => i.NetAmount)),
                    tax,
                    refundedTax,
                    tax - refundedTax,
                });
            }
            return result;
        }

        /** Gross margin per business day. */
        public ReportResult GrossMargin()
        {
            // The 0 and 4 match the positions of the date and margin-percent columns below.
            var result = NewChart(0, 4, new[]
            {
                new ReportColumn("Col.Date", ColumnKind.Date),
                new ReportColumn("Col.Net", ColumnKind.Money, true),
                new ReportColumn("Col.Cost", ColumnKind.Money, true),
                new ReportColumn("Col.Margin", ColumnKind.Money, true),
                new ReportColumn("Col.MarginPct", ColumnKind.Percent),
            });
            foreach (var g in _sold.GroupBy(o => o.BusinessDate).OrderBy(g => g.Key))
            {
                var net = g.SelectMany(o => o.ActiveItems).Sum(l => l.NetAmount);
                // Cost is unit cost times quantity over every active line, rounded once per day
                // with Money.Round and _d. Net is summed without rounding.
                var cost = Money.Round(
                    g.SelectMany(o => o.ActiveItems).Sum(l => l.UnitCost * l.Quantity), _d);
                // Margin is net minus cost, for example 200 minus 70 gives 130, and its share of
                // net goes through Pct.
                result.Rows.Add(new object[] { g.Key, net, cost, net - cost, Pct(net - cost, net) });
            }
            return result;
        }

        /** Food cost and margin per menu item, highest food cost first. */
        public async Task<ReportResult> FoodCostAsync(IRecipeService recipes, CancellationToken ct)
        {
            var rows = await recipes.GetFoodCostAsync(ct);
            var result = New(new[]
            {
                new ReportColumn("Col.Item", ColumnKind.Text),
                new ReportColumn("Col.Price", ColumnKind.Money),
                new ReportColumn("Col.Cost", ColumnKind.Money),
                new ReportColumn("Col.FoodCostPct", ColumnKind.Percent),
                new ReportColumn("Col.Margin", ColumnKind.Money),
                new ReportColumn("Col.MarginPct", ColumnKind.Percent),
                new ReportColumn("Col.Recipe", ColumnKind.Text),
            });
            // Rows come already computed from the recipe service, and the highest food-cost
            // percentage is listed first.
            foreach (var row in rows.OrderByDescending(x => x.FoodCostPercent))
            {
                // A variant adds its localized name in brackets after the item name. Items without
                // a variant show the item name alone.
                var name = Name(row.Item.NameEn, row.Item.NameAr)
                    + (row.Variant == null ? "" : " (" + Name(row.Variant.NameEn, row.Variant.NameAr) + ")");
                result.Rows.Add(new object[]
                {
                    name, row.Price, row.Cost, row.FoodCostPercent, row.Margin,
                    row.MarginPercent, row.HasRecipe ? "Common.Yes" : "Common.No",
                });
            }
            return result;
        }

        /** Voided items and cancelled orders, newest first. */
        public ReportResult Voids()
        {
            var result = New(new[]
            {
                new ReportColumn("Col.DateTime", ColumnKind.DateTime),
                new ReportColumn("Col.Order", ColumnKind.Text),
                new ReportColumn("Col.Item", ColumnKind.Text),
                new ReportColumn("Col.Quantity", ColumnKind.Number, true),
                new ReportColumn("Col.Reason", ColumnKind.Text),
                new ReportColumn("Col.Value", ColumnKind.Money, true),
            });
            foreach (var order in _orders)
            {
                // Each voided line is a row. Its time is VoidedAt, or the order's CreatedAt when
                // VoidedAt is null, and its value is UnitTotal times Quantity rounded with _d.
                foreach (var line in order.Items.Where(i => i.Status == OrderLineStatus.Voided))
                {
                    result.Rows.Add(new object[]
                    {
                        line.VoidedAt ?? order.CreatedAt, order.Number,
                        line.DisplayName(arabic), line.Quantity, line.VoidReason,
                        Money.Round(line.UnitTotal * line.Quantity, _d),
                    });
                }
            }
            // Cancelled orders without items
            foreach (var order in _orders.Where(o => o.Status == OrderStatus.Cancelled
                && o.Items.All(i => i.Status == OrderLineStatus.Voided) && o.Items.Count == 0))
            {
                // Only cancelled orders with no item lines reach here, because cancelled orders
                // that have voided lines already appear through those lines. Quantity and value
                // are zero and the item column shows a dash.
                result.Rows.Add(new object[]
                {
                    order.CancelledAt ?? order.CreatedAt, order.Number, "-", decimal.Zero,
                    order.CancelReason, decimal.Zero,
                });
            }
            // Sorts both kinds of rows together, newest first. Column 0 must therefore always hold
            // a DateTime. List.Sort is not stable, so rows with equal times keep no fixed order.
            result.Rows.Sort((a, b) => Comparer<DateTime>.Default.Compare(
                (DateTime)b[0], (DateTime)a[0]));
            return result;
        }

        /** Manager authorizations in the selected range. */
        public async Task<ReportResult> AuthorizationsAsync()
        {
            // The start is taken from the range of from and the exclusive end from the range of
            // to. Both use the same business-day start hour, so the window spans whole business
            // days.
            var (start, _) = GalreVik.Application.Common.BusinessCalendar.Range(
                from, core.Pos.BusinessDayStartHour);
            var (_, exclusiveEnd) = GalreVik.Application.Common.BusinessCalendar.Range(
                to, core.Pos.BusinessDayStartHour);
            // The store query keeps successful and failed authorizations inside the half-open
            // window, start inclusive and end exclusive.
            var logs = await core.Store.QueryAsync<AuditLog>(a =>
                (a.Action == "ManagerAuthorization"
                    || a.Action == "ManagerAuthorizationFailed")
                && a.Timestamp >= start && a.Timestamp < exclusiveEnd);
            var result = New(new[]
            {
                new ReportColumn("Col.DateTime", ColumnKind.DateTime),
                new ReportColumn("Col.Result", ColumnKind.Text),
                new ReportColumn("Col.Employee", ColumnKind.Text),
                new ReportColumn("Col.AuthorizedBy", ColumnKind.Text),
                new ReportColumn("Col.Method", ColumnKind.Text),
                new ReportColumn("Col.Action", ColumnKind.Text),
                new ReportColumn("Col.Reference", ColumnKind.Text),
                new ReportColumn("Col.Reason", ColumnKind.Text),
            });
            // Rows are ordered by audit Sequence, not by Timestamp, newest first.
            foreach (var a in logs.OrderByDescending(a => a.Sequence))
            {
                // Only the exact ManagerAuthorization action is shown as approved. The failed
                // action, the only other one the query returns, shows as rejected.
                result.Rows.Add(new object[]
                {
                    a.Timestamp,
                    a.Action == "ManagerAuthorization" ? "Common.Approved" : "Common.Rejected",
                    a.UserName, a.AuthorizedByName, a.AuthMethod, a.Description, a.EntityRef, a.Reason,
                });
            }
            return result;
        }

        /** Top 100 customers by sales value. */
        public ReportResult TopCustomers()
        {
            var result = NewChart(0, 3, new[]
            {
                new ReportColumn("Col.Customer", ColumnKind.Text),
                new ReportColumn("Col.Phone", ColumnKind.Text),
                new ReportColumn("Col.Orders", ColumnKind.Integer, true),
                new ReportColumn("Col.Total", ColumnKind.Money, true),
                new ReportColumn("Col.AverageOrder", ColumnKind.Money),
            });
            // Orders without a customer are excluded. Customers are ranked by summed order Total
            // and cut to 100. The chart uses the customer and total columns, positions 0 and 3.
            var rows = _sold.Where(o => o.CustomerId != null)
                .GroupBy(o => o.CustomerId).OrderByDescending(g => g.Sum(o => o.Total)).Take(100);
            foreach (var g in rows)
            {
                // Name and phone come from the customer's first order in the group, so if they
                // differ between orders, that first order's values are shown.
                var firstOrder = g.First();
                var value = g.Sum(o => o.Total);
                // The average order is total divided by order count, rounded with _d. For example,
                // 100 over 3 orders passes 33.333… to Money.Round.
                result.Rows.Add(new object[]
                {
                    firstOrder.CustomerName, firstOrder.CustomerPhone, g.Count(),
                    value, Money.Round(value / g.Count(), _d),
                });
            }
            return result;
        }

        /** Supplier balances: invoiced, paid and returned. */
        public async Task<ReportResult> SupplierBalancesAsync()
        {
            // Suppliers and returns are loaded with a null filter. Cancelled invoices are excluded
            // at the store.
            var suppliers = await core.Store.QueryAsync<Supplier>(null);
            var invoices = await core.Store.QueryAsync<PurchaseInvoice>(i => !i.IsCancelled);
            var returns = await core.Store.QueryAsync<PurchaseReturn>(null);
            var result = New(new[]
            {
                new ReportColumn("Col.Supplier", ColumnKind.Text),
                new ReportColumn("Col.Invoiced", ColumnKind.Money, true),
                new ReportColumn("Col.Paid", ColumnKind.Money, true),
                new ReportColumn("Col.Returns", ColumnKind.Money, true),
                new ReportColumn("Col.Balance", ColumnKind.Money, true),
            });
            // The order follows NameEn even though the displayed name goes through Name.
            foreach (var s in suppliers.OrderBy(s => s.NameEn))
            {
                var supplierInvoices = invoices.Where(i => i.SupplierId == s.Id).ToList();
                var returned = returns.Where(x => x.SupplierId == s.Id).Sum(x => x.Total);
                var invoiced = supplierInvoices.Sum(i => i.Total);
                var paid = supplierInvoices.Sum(i => i.PaidAmount);
                // Suppliers whose invoice and return totals are both zero are skipped. One with
                // returns only still gets a row.
                if (invoiced == 0 && returned == 0)
                    continue;
                // Balance is invoiced minus paid minus returned. For example, 1000 invoiced, 600
                // paid and 100 returned leaves 300. Payments are counted only through the
                // invoices' PaidAmount.
                result.Rows.Add(new object[] { Name(s.NameEn, s.NameAr), invoiced, paid, returned, invoiced - paid - returned });
            }
            return result;
        }

        /// <summary>
        /// Passes the English and Arabic names of a LocalText to the two-string Name overload.
        /// </summary>
        private string Name(LocalText x)
            => Name(x.NameEn, x.NameAr);

        /// <summary>
        /// Does the same conversion as the LocalText Name overload, through the same two-string
        /// call.
        /// </summary>
        private string LocalName(LocalText c)
            => Name(c.NameEn, c.NameAr);
    }
}
