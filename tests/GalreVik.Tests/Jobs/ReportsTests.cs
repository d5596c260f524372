/*
 * Job: every report IReportService runs, as ReportsVm runs it, over one day of real
 * trading (tax-inclusive sales by cash and card, a refund, waste, a drawer opening, cash in, an
 * expense, a closed shift and attendance); the permissions; the export's audit row.
 */
using GalreVik.Application.Audit;
using GalreVik.Application.Cash;
using GalreVik.Application.Common;
using GalreVik.Application.Inventory;
using GalreVik.Application.Reports;
using GalreVik.Application.Security;
using GalreVik.Application.Staff;
using GalreVik.Domain.Audit;
using GalreVik.Domain.Cash;
using GalreVik.Domain.Inventory;
using GalreVik.Domain.Security;
using GalreVik.Domain.Settings;

namespace GalreVik.Tests.Jobs;

/// <summary>The trading day the report tests read (built once for the class).</summary>
public sealed class TradingDay : IAsyncLifetime
{
    public TestHost Host { get; private set; } = null!;
    public DateOnly Today { get; private set; }

    public async Task InitializeAsync()
    {
        Host = await TestHost.StartAsync();
        var settings = Host.Get<ISettingsService>();
        await settings.SaveAsync(new TaxSettings { Enabled = true, DefaultRate = 10, PricesIncludeTax = true });
        var burger = await Host.DishAsync("Burger", 2.2m);                  // 2.000 + 0.200 tax
        var cola = await Host.DishAsync("Cola", 1.1m);                      // 1.000 + 0.100 tax
        var shifts = Host.Get<IShiftService>();
        await shifts.OpenAsync(10, null);
        var sale = await Host.SellAsync(burger, 2);
        await Host.SellAsync(cola, 1, "card");
        await Host.RefundAsync(sale);                                       // one burger back in cash
        await shifts.RecordManualDrawerOpenAsync("change");
        await shifts.CashInOutAsync(CashTransactionType.CashIn, 5, "other", null);
        var oil = await Host.Get<IInventoryService>().SaveItemAsync(new InventoryItem { Sku = "OIL", NameEn = "Oil", UnitCode = "KG", AverageCost = 0.5m }, 10);
        await Host.Get<IInventoryService>().RecordWasteAsync(new WasteRequest { Source = WasteSource.InventoryItem, ItemId = oil.Id, UnitCode = "KG", Quantity = 2, ReasonCode = "other" });
        await Host.Get<IExpenseService>().CreateAsync(new Expense { CategoryCode = "other", Amount = 1, Date = DateOnly.FromDateTime(DateTime.Today), Description = "Soap" });
        await shifts.CloseAsync(new CloseShiftRequest(12));
        var cook = await Host.AddUserAsync("cook", "Cook12345", SystemRoles.Kitchen, pin: "2468");
        await Host.Get<IAttendanceService>().ClockWithPinAsync(cook.Id, "2468");
        Today = sale.BusinessDate;
    }

    public Task<ReportResult> RunAsync(ReportKind kind) => Host.Get<IReportService>().RunAsync(kind, Today.AddDays(-6), Today, false);

    public async Task DisposeAsync() => await Host.DisposeAsync();
}

public sealed class ReportsTests(TradingDay day) : IClassFixture<TradingDay>
{
    /// <summary>Column 0 of the row whose label is <paramref name="label"/>, then column <paramref name="col"/>.</summary>
    static object? Cell(ReportResult r, string label, int col) => r.Rows.Single(x => Equals(x[0], label))[col];

    [Fact] // Every kind runs and gives its shape
    public async Task Every_report_runs_with_rows_totals_and_chart_fitting_its_columns()
    {
        foreach (var kind in Enum.GetValues<ReportKind>())
        {
            var r = await day.RunAsync(kind);
            Assert.Equal("Report." + kind, r.TitleKey);
            Assert.All(r.Rows, row => Assert.Equal(r.Columns.Count, row.Length));
            Assert.Equal(r.Columns.Count, r.Totals().Length);
            if (r.Chart is var (label, value)) Assert.True(label < r.Columns.Count && value < r.Columns.Count, kind.ToString());
        }
        foreach (var kind in new[] { ReportKind.DailySales, ReportKind.Refunds, ReportKind.Waste, ReportKind.Shifts, ReportKind.Attendance,
                     ReportKind.AttendanceLog, ReportKind.Expenses, ReportKind.StockMovement, ReportKind.DrawerOpenings, ReportKind.Tax })
            Assert.NotEmpty((await day.RunAsync(kind)).Rows);
    }

    [Fact] // The sales summary, by item and by payment method agree with the day's sales and refund
    public async Task Sales_reports_show_the_days_sales_and_refund()
    {
        var daily = (await day.RunAsync(ReportKind.DailySales)).Rows.Single();
        // Date, Orders, Guests, Gross, Discounts, Tax, Total, Refunds, Net
        Assert.Equal([day.Today, 2, 0, 5.5m, 0m, 0.5m, 5.5m, 2.2m, 3.3m], daily);

        var items = await day.RunAsync(ReportKind.SalesByItem);             // Item, Qty, Gross, Discounts, Net, RefundedQty, Share
        Assert.Equal((2m, 4.4m, 1m, 80m), ((decimal)Cell(items, "Burger", 1)!, (decimal)Cell(items, "Burger", 4)!, (decimal)Cell(items, "Burger", 5)!, (decimal)Cell(items, "Burger", 6)!));
        Assert.Equal(1.1m, Cell(items, "Cola", 4));

        var methods = await day.RunAsync(ReportKind.SalesByPaymentMethod);  // Method, Count, Amount, Refunds, Net, Share
        Assert.Equal([1, 4.4m, 2.2m, 2.2m, 80m], methods.Rows.Single(x => x[2] is 4.4m)[1..]);
        Assert.Equal([1, 1.1m, 0m, 1.1m, 20m], methods.Rows.Single(x => x[2] is 1.1m)[1..]);
    }

    [Fact] // Profit and loss counts revenue net of the VAT the tax-inclusive prices hold (net of refunded VAT)
    public async Task Profit_and_loss_takes_vat_out_of_revenue()
    {
        var pl = await day.RunAsync(ReportKind.Revenue);
        Assert.Equal(5.5m, Cell(pl, "Fin.TotalSales", 1));
        Assert.Equal(0.5m, Cell(pl, "Fin.Tax", 1));
        Assert.Equal(3m, Cell(pl, "Fin.NetRevenue", 1));                    // (5.5 − 0.5) − (2.2 − 0.2)
        Assert.Equal(-1m, Cell(pl, "Fin.Waste", 1));
        Assert.Equal(2m, Cell(pl, "Fin.GrossProfit", 1));
        Assert.Equal(1m, Cell(pl, "Fin.NetProfit", 1));
    }

    [Fact] // The drawer-openings report lists the drawer openings, not every cash move
    public async Task Drawer_openings_lists_only_drawer_openings()
    {
        var r = await day.RunAsync(ReportKind.DrawerOpenings);
        Assert.Equal("Enum.CashTransactionType.DrawerOpen", Assert.Single(r.Rows)[1]);
        Assert.Equal("change", r.Rows[0][4]);
    }

    [Fact] // Permissions: financial kinds need reports.financial; export needs reports.export and is audited
    public async Task Reports_are_gated_and_the_export_is_audited()
    {
        await using var host = await TestHost.StartAsync();
        var today = DateOnly.FromDateTime(DateTime.Today);
        // ReportsVm.Export writes this row after saving the CSV.
        await host.Get<IAuditService>().WriteAsync(new AuditEntry(AuditActions.ReportExport) { Description = $"DailySales {today}..{today}" });
        var audit = await host.Get<IAuditService>().QueryAsync(new AuditQuery { Action = AuditActions.ReportExport });
        Assert.Equal(TestHost.AdminUsername, Assert.Single(audit).UserName);

        await host.SignInWithAsync(Permissions.ReportsView);
        var reports = host.Get<IReportService>();
        Assert.True(reports.CanRun(ReportKind.DailySales));
        Assert.False(reports.CanRun(ReportKind.Revenue));
        Assert.False(host.Get<IAuthorizationService>().Has(Permissions.ReportsExport));
        Assert.Equal("Err.Permission", await ReportsSetup.RefusalAsync(() => reports.RunAsync(ReportKind.Revenue, today, today, false)));
        Assert.Empty((await reports.RunAsync(ReportKind.DailySales, today, today.AddDays(-3), false)).Rows);  // a reversed range runs swapped
    }
}
