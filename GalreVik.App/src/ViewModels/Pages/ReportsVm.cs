/*
 * Builds the report catalogue the user may run, runs the selected report over the filter's date
 * range, and turns the result into display rows, a totals line and chart points. Choosing a
 * report, at page load or from the sidebar, marks it and starts a run. Each run rewrites Columns,
 * Rows, TotalsText and Chart. Export and Print reuse those formatted rows, including the totals
 * row, so both wait for a finished run.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using GalreVik.App.Controls;
using GalreVik.App.Infrastructure;
using GalreVik.Application.Audit;
using GalreVik.Application.Abstractions;
using GalreVik.Application.Common;
using GalreVik.Application.Reports;
using GalreVik.Application.Security;
using GalreVik.Domain.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>
/// Built-in reports and business-intelligence screens, composed by the report engine. The form is
/// generated from the selected report's definition;
/// unauthorized reports are omitted from the catalogue entirely.
/// </summary>
public sealed partial class ReportsVm : PageVm
{
    // Fixed catalogue order = the report-groups sidebar (BI first). Rendered generically — no per-report branch.
    private static readonly (string, ReportKind[])[] Catalog =
    [
        ("Rep.Group.BI",
        [
            ReportKind.BestSelling,
            ReportKind.SalesByCategory,
            ReportKind.HourlySales,
            ReportKind.DailySales,
            ReportKind.ItemProfitability,
            ReportKind.EmployeeActivity,
            ReportKind.GrossMargin,
            ReportKind.Revenue,
        ]),
        ("Rep.Group.Sales", [ReportKind.DailySales, ReportKind.SalesByOrderType, ReportKind.SalesByPaymentMethod, ReportKind.Refunds, ReportKind.Voids, ReportKind.SalesByCategory, ReportKind.SalesByItem, ReportKind.SalesByEmployee, ReportKind.Authorizations, ReportKind.MonthlySales, ReportKind.SlowMoving, ReportKind.Discounts, ReportKind.Tax, ReportKind.TopCustomers]),
        ("Rep.Group.Operational", [ReportKind.FoodCost, ReportKind.Shifts, ReportKind.DrawerOpenings, ReportKind.Expenses, ReportKind.Attendance, ReportKind.AttendanceLog, ReportKind.DeliveryPerformance]),
        ("Rep.Group.Inventory", [ReportKind.LowStock, ReportKind.StockMovement, ReportKind.Waste, ReportKind.CurrentStock, ReportKind.InventoryValuation, ReportKind.SupplierBalances]),
    ];

    private readonly IReportService _reports;
    private readonly IAuthorizationService _authz;
    private readonly IAppPaths _paths;
    private readonly ISettingsService _settings;

    public ReportsVm(IReportService reports, IAuthorizationService authz, IAppPaths paths, ISettingsService settings)
    {
        _reports = reports;
        _authz = authz;
        _paths = paths;
        _settings = settings;
        // RunAsync is handed to the filter so that a date-range change can rerun the current
        // report.
        Filter = new DateRangeFilterVm(RunAsync);
        foreach (var (group, kinds) in Catalog)
        {
            // DailySales sits in two groups, so it gets two separate items.
            var items = kinds.Where(reports.CanRun).Select(k => new ReportItemVm(k)).ToList();
            if (items.Count > 0)                               // role-omitted entirely
            {
                Groups.Add(new ReportGroupVm(L.T(group), items));
            }
        }
    }

    public override string TitleKey => "Nav.Reports";

    public DateRangeFilterVm Filter { get; }
    public ObservableCollection<ReportGroupVm> Groups { get; } = new();
    public ObservableCollection<RowVm> Rows { get; } = new();
    public ObservableCollection<ChartPoint> Chart { get; } = new();

    public bool CanExport => _authz.Has("reports.export");
    /// <summary>
    /// Needs at least two points, so a chart with one point or none stays hidden. Because it is
    /// computed, RunAsync raises its change notice by hand.
    /// </summary>
    public bool HasChart => Chart.Count > 1;

    [ObservableProperty] private List<ColumnDef> _columns = [];
    [ObservableProperty] private ReportItemVm? _selected;
    [ObservableProperty] private string _reportTitle = "";
    [ObservableProperty] private string _totalsText = "";
    [ObservableProperty] private bool _hasResult;
    private ReportResult? _result;

    public override Task LoadAsync(object? parameter = null)
    {
        var first = Groups.SelectMany(g => g.Items).FirstOrDefault();   // on open, show the first report
        // The first item is picked only when nothing is selected yet, so revisiting the page keeps
        // the earlier choice and does not rerun.
        if (first is not null && Selected is null)
        {
            Selected = first;
        }
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void Select(ReportItemVm item) => Selected = item;

    partial void OnSelectedChanged(ReportItemVm? value)
    {
        foreach (var item in Groups.SelectMany(g => g.Items))
        {
            // Comparing references highlights only the exact item clicked, even when the same
            // report kind appears in two groups.
            item.IsSelected = ReferenceEquals(item, value);
        }
        // The run is not awaited, so the selection change returns at once.
        _ = RunAsync();
    }

    private Task RunAsync()
    {
        if (Selected is null)
        {
            return Task.CompletedTask;
        }
        return RunAsync(async () =>
        {
            var result = await _reports.RunAsync(Selected.Kind, Filter.FromDate, Filter.ToDate, L.IsArabic);
            _result = result;
            ReportTitle = $"{L.T(result.TitleKey)} · {Fmt.Date(result.From)} → {Fmt.Date(result.To)}";

            // Each column's Text getter captures its index i and reads that cell from the row's
            // preformatted Cells. Text columns stretch with width 0, date-time columns get 140 and
            // all others 110.
            Columns = result.Columns.Select((c, i) => new ColumnDef
            {
                HeaderKey = c.Key,
                Text = o => ((RowVm)o).Cells[i],
                Star = c.Kind == ColumnKind.Text,
                Align = c.Kind is ColumnKind.Number or ColumnKind.Money or ColumnKind.Percent or ColumnKind.Integer
                    ? CellAlign.End
                    : CellAlign.Start,
                Width = c.Kind == ColumnKind.Text ? 0 : c.Kind == ColumnKind.DateTime ? 140 : 110,
            }).ToList();

            Rows.Clear();
            foreach (var data in result.Rows)
            {
                // Cells are formatted once, using each column's kind. Item keeps the raw values
                // and Badges holds one empty slot per cell.
                Rows.Add(new RowVm
                {
                    Item = data,
                    Cells = data.Select((v, i) => Format(v, result.Columns[i].Kind)).ToArray(),
                    Badges = new string[data.Length],
                });
            }
            // With no rows the totals branch is skipped even on a report with totals, and the row
            // count is shown instead.
            if (result.HasTotals && result.Rows.Count > 0)
            {
                // The series total row — shown on every report that has totals.
                var totals = result.Totals();
                // Columns without a total yield null: the first such cell gets the total label and
                // the rest stay blank.
                var cells = totals.Select((v, i) => v is null ? (i == 0 ? L.T("Rep.Total") : "") : Format(v, result.Columns[i].Kind)).ToArray();
                if (result.Columns[0].Sum)                     // a summed first column shows its sum in the first cell
                {
                    cells[0] = Format(totals[0], result.Columns[0].Kind);
                }
                // The totals row joins Rows, so export and print include it.
                Rows.Add(new RowVm { Item = totals, Cells = cells, Badges = new string[cells.Length], Muted = false });
                // Only summed columns appear. For example, two summed columns give two "label:
                // value" parts joined by a spaced middle dot.
                TotalsText = string.Join("   ·   ", result.Columns.Select((c, i) => (c, i)).Where(x => x.c.Sum).Select(x => $"{L.T(x.c.Key)}: {cells[x.i]}"));
            }
            else
            {
                TotalsText = L.F("Rep.RowCount", result.Rows.Count);
            }

            Chart.Clear();
            // Chart holds the indexes of the label and value columns, and at most the first 31
            // rows become points.
            if (result.Chart is var (label, value))
            {
                foreach (var data in result.Rows.Take(31))
                {
                    // A value that is neither decimal nor int plots as 0, while its formatted text
                    // still shows the real value.
                    Chart.Add(new ChartPoint(
                        Short(Format(data[label], result.Columns[label].Kind) ?? ""),
                        data[value] is decimal d ? d : data[value] is int i ? i : 0,
                        Format(data[value], result.Columns[value].Kind)));
                }
            }
            OnPropertyChanged(nameof(HasChart));
            HasResult = true;
        });
    }

    /// <summary>
    /// Labels over 14 characters keep their first 13 plus an ellipsis, so a 20-character name
    /// becomes 14 characters.
    /// </summary>
    private static string Short(string text) => text.Length > 14 ? text[..13] + "…" : text;

    /// <summary>
    /// Kind refines only decimals and DateTimes: a decimal becomes money, percent or quantity, and
    /// a DateTime in a Date column drops its time. Null gives an empty string and any other type
    /// uses ToString.
    /// </summary>
    private string Format(object? value, ColumnKind kind) => value switch
    {
        null => "",
        decimal d when kind is ColumnKind.Money => Fmt.Money(d),
        decimal d when kind is ColumnKind.Percent => Fmt.Percent(d),
        decimal d => Fmt.Qty(d),
        int i => i.ToString(),
        DateOnly date => Fmt.Date(date),
        DateTime date when kind is ColumnKind.Date => Fmt.Date(date),
        DateTime date => Fmt.DateTime(date),
        string s => L.MaybeKey(s),
        _ => value.ToString()!,
    };

    // ---- export (CSV — audited, permission-gated, opens in the default spreadsheet app) ----

    [RelayCommand]
    private async Task Export()
    {
        if (_result is null || Rows.Count == 0)
        {
            return;
        }
        try
        {
            // The permission is checked here as well as through CanExport. Any exception from this
            // or the later steps goes to the catch handler instead of escaping the command.
            _authz.Demand("reports.export");
            var sb = new StringBuilder();
            sb.AppendLine(string.Join(",", _result.Columns.Select(c => Csv(L.T(c.Key)))));
            foreach (var row in Rows)                                      // the export matches the rows on view
            {
                sb.AppendLine(string.Join(",", row.Cells.Select(Csv)));
            }
            Directory.CreateDirectory(_paths.ExportsDirectory);
            // The name joins the report kind with the local time to the second, so a second export
            // in the same second overwrites the first.
            var file = Path.Combine(_paths.ExportsDirectory, $"{Selected!.Kind}-{DateTime.Now:yyyyMMdd-HHmmss}.csv");
            // UTF8Encoding(true) writes a byte-order mark ahead of the text.
            await File.WriteAllTextAsync(file, sb.ToString(), new UTF8Encoding(true));

            // The audit entry is written only after the file is saved, so a failed write leaves no
            // audit record.
            await Ui.Services.GetRequiredService<IAuditService>().WriteAsync(new AuditEntry("ReportExport") { Description = $"{Selected!.Kind} {Filter.FromDate}..{Filter.ToDate}" });
            Ui.Toast(L.F("Rep.Exported", file), ToastKind.Success);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            await Ui.ShowErrorAsync(ex);
        }
    }

    /// <summary>CSV escaping with formula-injection neutralisation:
    /// a cell opening with = + - @ TAB or CR (other than a negative number) is prefixed with ' so spreadsheets treat it as text instead
    /// of evaluating it.</summary>
    internal static string Csv(string? s)
    {
        s ??= "";
        // A leading '-' followed by a digit or '.' counts as a number and is left alone. So -5 and
        // -.5 stay unchanged, while -x and =1+1 get the quote prefix.
        var neutralised = s.Length > 0 && (s[0] is '=' or '+' or '-' or '@' or '\t' or '\r') && !(s[0] == '-' && s.Length > 1 && (char.IsDigit(s[1]) || s[1] == '.'));
        if (neutralised)
        {
            s = "'" + s;
        }
        // Every field is wrapped in double quotes with inner quotes doubled, so a"b becomes
        // "a""b".
        return "\"" + s.Replace("\"", "\"\"") + "\"";
    }

    // ---- print with the restaurant's details — one reusable path for every report ----

    [RelayCommand]
    private void Print()
    {
        if (_result is null)
        {
            return;
        }
        // Settings are read at print time, so a renamed restaurant appears on the next print.
        var restaurant = _settings.Current<RestaurantProfile>();
        // Each column carries a flag that is true for text columns.
        ReportPrinter.Print(L.Name(restaurant.NameEn, restaurant.NameAr), ReportTitle,
            _result.Columns.Select(c => (L.T(c.Key), c.Kind == ColumnKind.Text)).ToList(),
            Rows.Select(r => r.Cells).ToList(), TotalsText);
    }
}
