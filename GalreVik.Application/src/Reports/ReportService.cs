/*
 * Runs one report over a range of business days: it checks the user's permissions, swaps the dates
 * if they are reversed, loads the period's data into a per-run Ctx and picks the builder for the
 * report kind. Ctx keeps the loaded orders, sold orders, payments and refunds in lists that
 * LoadAsync fills. Every builder reads those lists, so loading has to finish before dispatch. The
 * sales builders group sold orders, or their active lines, into rows of totals, averages and
 * shares, with money rounded to the configured decimals. Builders that end in Async also query the
 * store for extra data such as menu categories.
 */
using GalreVik.Application.Common;
using GalreVik.Application.Inventory;
using GalreVik.Domain.Common;
using GalreVik.Domain.Menu;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Payments;

namespace GalreVik.Application.Reports;

/// <summary>Every catalog report. Each run requires the view permission; the financial
/// ones also the financial permission (profit, valuation, supplier balances).</summary>
public sealed partial class ReportService : IReportService
{
    /// <summary>
    /// Kinds that need "reports.financial" on top of "reports.view". IsFinancial reads this set,
    /// and both CanRun and RunAsync go through IsFinancial, so the check and the demand always
    /// agree.
    /// </summary>
    private static readonly HashSet<ReportKind> Financial =
    [
        ReportKind.ItemProfitability, ReportKind.InventoryValuation, ReportKind.Revenue,
        ReportKind.Expenses, ReportKind.Tax, ReportKind.GrossMargin, ReportKind.FoodCost,
        ReportKind.SupplierBalances
    ];

    private readonly ServiceCore core;
    private readonly IRecipeService recipes;

    /// <summary>Creates the service. <paramref name="recipes"/> supplies the recipe
    /// food-cost estimate.</summary>
    public ReportService(ServiceCore core, IRecipeService recipes)
    {
        this.core = core;
        this.recipes = recipes;
    }

    /// <summary>Whether this report needs the financial permission.</summary>
    public bool IsFinancial(ReportKind kind) => Financial.Contains(kind);

    /// <summary>Whether the signed-in user can see this report at all.</summary>
    public bool CanRun(ReportKind kind)
        => core.Auth.Has("reports.view") && (!IsFinancial(kind) || core.Auth.Has("reports.financial"));

    /// <summary>Runs one report over the <paramref name="from"/>..<paramref name="to"/>
    /// business days, reversed if they arrive the wrong way round.</summary>
    public async Task<ReportResult> RunAsync(ReportKind kind, DateOnly from, DateOnly to, bool arabic,
        CancellationToken ct = default)
    {
        // The demands follow the same order as CanRun: view for every kind, then financial only
        // for kinds in Financial. Both come before any data is loaded.
        core.Auth.Demand("reports.view");
        if (IsFinancial(kind))
            core.Auth.Demand("reports.financial");
        // Both ends of the range are included. A request for the 10th to the 3rd runs as the 3rd
        // to the 10th.
        if (to < from)
            (from, to) = (to, from);

        // A new Ctx is created for each run, so no state carries over between reports. LoadAsync
        // must complete before any builder runs, because the builders only read the lists it
        // fills.
        var context = new Ctx(core, from, to, arabic, kind);
        await context.LoadAsync(ct);
        // BestSelling passes best: true, and CurrentStock and LowStock share one builder that the
        // low flag tells apart. Any kind without a case throws BusinessException with the key
        // "Err.Report.Unknown".
        return kind switch
        {
            ReportKind.DailySales => context.DailySales(),
            ReportKind.MonthlySales => context.MonthlySales(),
            ReportKind.HourlySales => context.HourlySales(),
            ReportKind.SalesByItem => context.SalesByItem(),
            ReportKind.SalesByCategory => await context.SalesByCategoryAsync(),
            ReportKind.SalesByEmployee => context.SalesByEmployee(),
            ReportKind.SalesByPaymentMethod => context.SalesByPaymentMethod(),
            ReportKind.SalesByOrderType => context.SalesByOrderType(),
            ReportKind.BestSelling => context.BestSelling(best: true),
            ReportKind.SlowMoving => await context.SlowMovingAsync(),
            ReportKind.ItemProfitability => context.ItemProfitability(),
            ReportKind.CurrentStock => await context.CurrentStockAsync(lowOnly: false),
            ReportKind.LowStock => await context.CurrentStockAsync(lowOnly: true),
            ReportKind.StockMovement => await context.Movements(),
            ReportKind.Waste => await context.Waste(),
            ReportKind.InventoryValuation => await context.ValuationAsync(),
            ReportKind.Revenue => await context.ProfitAndLossAsync(),
            ReportKind.Expenses => await context.ExpensesAsync(),
            ReportKind.Refunds => context.Refunds(),
            ReportKind.Discounts => context.Discounts(),
            ReportKind.Tax => context.Tax(),
            ReportKind.GrossMargin => context.GrossMargin(),
            ReportKind.FoodCost => await context.FoodCostAsync(recipes, ct),
            ReportKind.EmployeeActivity => await context.EmployeesAsync(),
            ReportKind.Voids => context.Voids(),
            ReportKind.DrawerOpenings => await context.DrawerOpeningsAsync(),
            ReportKind.Authorizations => await context.AuthorizationsAsync(),
            ReportKind.Shifts => await context.CashSessions(),
            ReportKind.Attendance => await context.Attendance(),
            ReportKind.AttendanceLog => await context.AttendanceDetail(),
            ReportKind.TopCustomers => context.TopCustomers(),
            ReportKind.DeliveryPerformance => await context.DriverPerf(),
            ReportKind.SupplierBalances => await context.SupplierBalancesAsync(),
            _ => throw new BusinessException("Err.Report.Unknown")
        };
    }

    /// <summary>The data of one report run over its period, and the reports built from it.</summary>
    private sealed partial class Ctx(ServiceCore core, DateOnly from, DateOnly to, bool arabic, ReportKind kind)
    {
        /// <summary>
        /// Number of decimal places that Money.Round uses for the average-order columns.
        /// </summary>
        private readonly int _d = core.Decimals;
        /// <summary>
        /// These lists start empty and are filled by LoadAsync. The sales builders read _sold, not
        /// _orders.
        /// </summary>
        private List<Order> _orders = [];
        private List<Order> _sold = [];
        private List<Payment> _payments = [];
        private List<Refund> _refunds = [];

        /// <summary>Active order lines of the in-range sold orders.</summary>
        private IEnumerable<OrderItem> SoldLines => _sold.SelectMany(o => o.ActiveItems);

        /// <summary>
        /// The title key is "Report." plus the kind name, for example "Report.DailySales". This
        /// result has no chart.
        /// </summary>
        private ReportResult New(params ReportColumn[] columns)
        {
            var result = new ReportResult { TitleKey = "Report." + kind, From = from, To = to };
            result.Columns.AddRange(columns);
            return result;
        }

        /// <summary>
        /// label and value are indexes into Columns. For example, DailySales passes (0, 6), which
        /// charts the Date column against the Total column.
        /// </summary>
        private ReportResult NewChart(int label, int value, params ReportColumn[] columns)
        {
            var result = new ReportResult { TitleKey = "Report." + kind, From = from, To = to,
                Chart = (label, value) };
            result.Columns.AddRange(columns);
            return result;
        }

        /// <summary>
        /// Returns the Arabic name when the run was requested in Arabic, and the English name
        /// otherwise.
        /// </summary>
        private string Name(string en, string ar) => BilingualExtensions.Pick(en, ar, arabic);

        /// <summary>
        /// The result is rounded to two decimals, so 25 of 200 gives 12.5. A zero whole gives 0
        /// instead of dividing by zero.
        /// </summary>
        private static decimal Pct(decimal part, decimal whole) => whole == 0m ? 0m : Math.Round(part / whole * 100m, 2);

        // ---- Sales -----------------------------------------------------------------------

        public ReportResult DailySales()
        {
            // Chart index 6 is Total: Date 0, Orders 1, Guests 2, Gross 3, Discounts 4, Tax 5,
            // Total 6.
            var result = NewChart(0, 6,
                new("Col.Date", ColumnKind.Date, false), new("Col.Orders", ColumnKind.Integer, true),
                new("Col.Guests", ColumnKind.Integer, true), new("Col.Gross", ColumnKind.Money, true),
                new("Col.Discounts", ColumnKind.Money, true), new("Col.Tax", ColumnKind.Money, true),
                new("Col.Total", ColumnKind.Money, true), new("Col.Refunds", ColumnKind.Money, true),
                new("Col.Net", ColumnKind.Money, true));
            // Walks every calendar day from from to to, both included, and matches orders and
            // refunds by business date.
            for (var day = from; day <= to; day = day.AddDays(1))
            {
                var orders = _sold.Where(o => o.BusinessDate == day).ToList();
                var refunds = _refunds.Where(x => x.BusinessDate == day).Sum(x => x.Amount);
                // A day with neither sales nor refunds gets no row. A day with only refunds still
                // gets a row with zero orders and a negative net.
                if (orders.Count == 0 && refunds == 0m)
                    continue;
                var total = orders.Sum(o => o.Total);
                // Gross is the order subtotal, and discounts add item and order discounts
                // together. Net is total minus refunds, so a total of 500 with 40 refunded gives
                // 460.
                result.Rows.Add(day, orders.Count, orders.Sum(o => o.Guests), orders.Sum(o => o.Subtotal),
                    orders.Sum(o => o.ItemDiscountTotal + o.OrderDiscountTotal), orders.Sum(o => o.Tax),
                    total, refunds, total - refunds);
            }

            return result;
        }

        public ReportResult MonthlySales()
        {
            // Chart index 4 is Total: Month 0, Orders 1, Gross 2, Discounts 3, Total 4.
            var result = NewChart(0, 4,
                new("Col.Month", ColumnKind.Text, false), new("Col.Orders", ColumnKind.Integer, true),
                new("Col.Gross", ColumnKind.Money, true), new("Col.Discounts", ColumnKind.Money, true),
                new("Col.Total", ColumnKind.Money, true), new("Col.Refunds", ColumnKind.Money, true),
                new("Col.Net", ColumnKind.Money, true), new("Col.AverageOrder", ColumnKind.Money, false));
            // Sorting by year and then by month keeps the rows in time order even when the range
            // crosses a new year.
            foreach (var g in _sold.GroupBy(o => new { o.BusinessDate.Year, o.BusinessDate.Month })
                         .OrderBy(g => g.Key.Year).ThenBy(g => g.Key.Month))
            {
                // Refunds are matched to the month of their own business date. A month that has
                // refunds but no sold orders gets no row here, unlike in DailySales.
                var refunds = _refunds.Where(x => x.BusinessDate.Year == g.Key.Year
                    && x.BusinessDate.Month == g.Key.Month).Sum(x => x.Amount);
                var total = g.Sum(o => o.Total);
                // The label is the year and a two-digit month. Every group has at least one order,
                // so the average-order division never divides by zero.
                result.Rows.Add($"{g.Key.Year}-{g.Key.Month:00}", g.Count(), g.Sum(o => o.Subtotal),
                    g.Sum(o => o.ItemDiscountTotal + o.OrderDiscountTotal), total, refunds, total - refunds,
                    Money.Round(total / g.Count(), _d));
            }

            return result;
        }

        public ReportResult HourlySales()
        {
            // Chart index 2 is Total: Hour 0, Orders 1, Total 2.
            var result = NewChart(0, 2,
                new("Col.Hour", ColumnKind.Text, false), new("Col.Orders", ColumnKind.Integer, true),
                new("Col.Total", ColumnKind.Money, true), new("Col.AverageOrder", ColumnKind.Money, false));
            // The hour comes from PaidAt, or from CreatedAt when PaidAt is null. All days in the
            // range fall into the same hour buckets, and an hour with no orders gets no row.
            foreach (var g in _sold.GroupBy(o => (o.PaidAt ?? o.CreatedAt).Hour).OrderBy(g => g.Key))
            {
                var total = g.Sum(o => o.Total);
                // The label is the padded hour, so hour 9 shows as "09:00".
                result.Rows.Add($"{g.Key:00}:00", g.Count(), total, Money.Round(total / g.Count(), _d));
            }

            return result;
        }

        public ReportResult SalesByItem()
        {
            // Chart index 4 is Net: Item 0, Quantity 1, Gross 2, Discounts 3, Net 4.
            var result = NewChart(0, 4,
                new("Col.Item", ColumnKind.Text, false), new("Col.Quantity", ColumnKind.Number, true),
                new("Col.Gross", ColumnKind.Money, true), new("Col.Discounts", ColumnKind.Money, true),
                new("Col.Net", ColumnKind.Money, true), new("Col.RefundedQty", ColumnKind.Number, true),
                new("Col.Share", ColumnKind.Percent, false));
            // The lines are listed once because they are enumerated twice, once for the overall
            // net and once for the grouping.
            var lines = SoldLines.ToList();
            var sales = lines.Sum(l => l.NetAmount);
            // Each variant of an item gets its own row. Rows are sorted by net sales, highest
            // first.
            foreach (var g in lines.GroupBy(l => new { l.MenuItemId, l.VariantId })
                         .OrderByDescending(g => g.Sum(l => l.NetAmount)))
            {
                // The row's display name comes from the first line in the group.
                var first = g.First();
                var net = g.Sum(l => l.NetAmount);
                // Discounts add the line's item discount to its share of the order discount. Share
                // is the row's net against the net of all lines, so 30 of 600 gives 5.
                result.Rows.Add(first.DisplayName(arabic), g.Sum(l => l.Quantity), g.Sum(l => l.GrossAmount),
                    g.Sum(l => l.ItemDiscountAmount + l.OrderDiscountShare), net,
                    g.Sum(l => l.RefundedQuantity), Pct(net, sales));
            }

            return result;
        }

        public async Task<ReportResult> SalesByCategoryAsync()
        {
            // All categories are loaded and keyed by Id so that each group can look up its name.
            var categories = (await core.Store.QueryAsync<MenuCategory>())
                .ToDictionary(c => c.Id);
            // Chart index 3 is Net: Category 0, Quantity 1, Gross 2, Net 3.
            var result = NewChart(0, 3,
                new("Col.Category", ColumnKind.Text, false), new("Col.Quantity", ColumnKind.Number, true),
                new("Col.Gross", ColumnKind.Money, true), new("Col.Net", ColumnKind.Money, true),
                new("Col.Share", ColumnKind.Percent, false));
            var lines = SoldLines.ToList();
            var sales = lines.Sum(l => l.NetAmount);
            foreach (var g in lines.GroupBy(l => l.CategoryId).OrderByDescending(g => g.Sum(l => l.NetAmount)))
            {
                // Lines with a null CategoryId, or an id that is not in the store, show "-". Each
                // distinct id of that kind still forms its own row.
                var name = g.Key is { } id && categories.TryGetValue(id, out var c) ? Name(c.NameEn, c.NameAr) : "-";
                var net = g.Sum(l => l.NetAmount);
                result.Rows.Add(name, g.Sum(l => l.Quantity), g.Sum(l => l.GrossAmount), net, Pct(net, sales));
            }

            return result;
        }

        public ReportResult SalesByEmployee()
        {
            // Chart index 2 is Total: Employee 0, Orders 1, Total 2.
            var result = NewChart(0, 2,
                new("Col.Employee", ColumnKind.Text, false), new("Col.Orders", ColumnKind.Integer, true),
                new("Col.Total", ColumnKind.Money, true), new("Col.AverageOrder", ColumnKind.Money, false),
                new("Col.Discounts", ColumnKind.Money, true), new("Col.Guests", ColumnKind.Integer, true));
            // Orders are grouped by the cashier name string, so two cashiers with the same name
            // share one row. Rows are sorted by total, highest first.
            foreach (var g in _sold.GroupBy(o => o.CashierName).OrderByDescending(g => g.Sum(o => o.Total)))
            {
                var total = g.Sum(o => o.Total);
                // The average order is the total divided by the order count, rounded to _d
                // decimals, and the group is never empty.
                result.Rows.Add(g.Key, g.Count(), total, Money.Round(total / g.Count(), _d),
                    g.Sum(o => o.ItemDiscountTotal + o.OrderDiscountTotal), g.Sum(o => o.Guests));
            }

            return result;
        }
    }
}
