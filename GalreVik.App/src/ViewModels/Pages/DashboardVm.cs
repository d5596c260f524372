/*
 * Builds the dashboard's bound collections from one dashboard snapshot and fetches it again every
 * sixty seconds while the page is shown. LoadAsync starts the timer, then inside RunAsync fetches
 * the snapshot and clears and refills each collection in turn. Stock alerts are added only when
 * the user has inventory rights. Timer ticks call LoadAsync again, and OnLeave stops the timer.
 * Cards that carry a page key can be clicked through the Go command.
 */
using System.Collections.ObjectModel;
using GalreVik.App.Controls;
using GalreVik.App.Infrastructure;
using GalreVik.Application.Inventory;
using GalreVik.Application.Reports;
using GalreVik.Application.Security;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalreVik.Domain.Inventory;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>
/// Tone is a style key from the set used below ("Accent", "Info", "Purple", "Ok", "Warn", "Bad",
/// "Muted"). A null Page makes the card inert, because Go ignores null.
/// </summary>
public sealed record KpiVm(string Label, string Value, string? Sub, string Icon, string Tone, string? Page = null);
/// <summary>
/// BadgeKind uses the same tone keys as KpiVm.Tone.
/// </summary>
public sealed record ListLineVm(string Text, string Value, string? Badge = null, string? BadgeKind = null);

public sealed partial class DashboardVm : PageVm
{
    private readonly IDashboardService _dashboard;
    private readonly IInventoryService _inventory;
    private readonly IAuthorizationService _authz;
    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, so each reload can change the
    /// ObservableCollections directly.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer;

    public ObservableCollection<KpiVm> Kpis { get; } = new();
    public ObservableCollection<KpiVm> Operations { get; } = new();
    public ObservableCollection<ChartPoint> Hourly { get; } = new();
    public ObservableCollection<ListLineVm> TopItems { get; } = new();
    public ObservableCollection<ListLineVm> Methods { get; } = new();
    public ObservableCollection<ListLineVm> Alerts { get; } = new();
    public ObservableCollection<ListLineVm> Shifts { get; } = new();

    [ObservableProperty] private string _dateText = "";
    [ObservableProperty] private string _updatedText = "";

    public DashboardVm(IDashboardService dashboard, IInventoryService inventory, IAuthorizationService authz)
    {
        _dashboard = dashboard; _inventory = inventory; _authz = authz;
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        _timer.Tick += async (_, _) => await LoadAsync();
    }

    public override string TitleKey => "Nav.Dashboard";

    /// <summary>
    /// These flags query _authz on every read and are not cached, and no change notification is
    /// raised for them here.
    /// </summary>
    public bool CanReports => _authz.Has("reports.view");
    /// <summary>
    /// Either viewing cash or being allowed to close a shift is enough.
    /// </summary>
    public bool CanCash => _authz.Has("cash.view") || _authz.Has("shift.close");
    public bool CanInventory => _authz.Has("inventory.view");
    public bool CanAudit => _authz.Has("audit.view");
    public bool CanPos => _authz.Has("pos.view");
    public bool CanTables => _authz.Has("tables.view");

    public override async Task LoadAsync(object? parameter = null)
    {
        // The timer starts before the fetch, so periodic refresh is set up whatever this load's
        // outcome.
        _timer.Start();
        await RunAsync(async () =>
        {
            var d = await _dashboard.GetAsync();
            DateText = L.F("Dash.BusinessDate", Fmt.Date(d.BusinessDate));
            UpdatedText = L.F("Dash.Updated", DateTime.Now.ToString("HH:mm"));

            // Each collection is cleared and rebuilt on every refresh rather than updated item by
            // item.
            Kpis.Clear();
            // With no sales yesterday the sub-line is null, which avoids dividing by zero. For
            // example, sales of 1200 against 1000 give (200 / 1000) * 100 = 20.0, and a drop gives
            // a negative percent.
            var delta = d.YesterdaySales == 0 ? null : L.F("Dash.VsYesterday", Fmt.Percent(Math.Round((d.Sales - d.YesterdaySales) / d.YesterdaySales * 100, 1)));
            Kpis.Add(new KpiVm(L.T("Dash.TodaySales"), Fmt.MoneySymbol(d.Sales), delta, "\uE8EF", "Accent", "reports"));
            Kpis.Add(new KpiVm(L.T("Dash.Orders"), d.Orders.ToString(), L.F("Dash.Guests", d.Guests), "\uE8FD", "Info", "orders"));
            Kpis.Add(new KpiVm(L.T("Dash.AverageOrder"), Fmt.MoneySymbol(d.AverageOrder), null, "\uE9D2", "Purple"));
            // Without an open shift the card shows the no-shift text with no sub-line and the
            // "Bad" tone. A missing ExpectedCash is shown as 0.
            Kpis.Add(new KpiVm(L.T("Dash.CurrentShift"), d.CurrentShift == null ? L.T("Shell.NoShift") : Fmt.MoneySymbol(d.ExpectedCash ?? 0), d.CurrentShift == null ? null : L.F("Dash.ExpectedCash", d.CurrentShift.Number), "\uE8C7", d.CurrentShift == null ? "Bad" : "Ok", "cash"));

            Operations.Clear();
            Operations.Add(new KpiVm(L.T("Dash.OpenTables"), $"{d.OpenTables} / {d.TotalTables}", null, "\uE80A", "Info", "tables"));
            Operations.Add(new KpiVm(L.T("Dash.OpenOrders"), d.OpenOrders.ToString(), null, "\uE7BF", "Accent", "pos"));
            // Any late kitchen order turns the card "Bad" and adds the late count as its sub-line.
            Operations.Add(new KpiVm(L.T("Dash.Kitchen"), d.KitchenActive.ToString(), d.KitchenLate > 0 ? L.F("Dash.KitchenLate", d.KitchenLate) : null, "\uE7F4", d.KitchenLate > 0 ? "Bad" : "Ok", "kitchen"));
            Operations.Add(new KpiVm(L.T("Dash.Deliveries"), d.PendingDeliveries.ToString(), null, "\uE804", "Info", "delivery"));
            // Out-of-stock takes precedence: OutOfStock 1 gives "Bad" whatever LowStock is.
            // LowStock 3 with OutOfStock 0 gives "Warn", and both at zero give "Ok".
            Operations.Add(new KpiVm(L.T("Dash.LowStock"), d.LowStock.ToString(), L.F("Dash.OutOfStock", d.OutOfStock), "\uE7B8", d.OutOfStock > 0 ? "Bad" : d.LowStock > 0 ? "Warn" : "Ok", "inventory"));
            // Refunds, voids and discounts pass no page, so these cards don't navigate.
            Operations.Add(new KpiVm(L.T("Dash.Refunds"), d.Refunds.ToString(), Fmt.Money(d.RefundAmount), "\uE7A7", d.Refunds > 0 ? "Warn" : "Muted"));
            Operations.Add(new KpiVm(L.T("Dash.Voids"), d.Voids.ToString(), null, "\uE711", d.Voids > 0 ? "Warn" : "Muted"));
            Operations.Add(new KpiVm(L.T("Dash.Discounts"), Fmt.Money(d.Discounts), null, "\uE8EC", "Muted"));

            Hourly.Clear();
            // Hours are padded to two digits, so 9 becomes the label "09".
            foreach (var (h, v) in d.Hourly) Hourly.Add(new ChartPoint($"{h:00}", v, Fmt.Money(v)));

            TopItems.Clear();
            foreach (var it in d.TopItems) TopItems.Add(new ListLineVm(L.Name(it.Name, it.NameAr), Fmt.Money(it.Amount), Fmt.Qty(it.Qty) + "×", "Muted"));

            Methods.Clear();
            foreach (var m in d.ByMethod) Methods.Add(new ListLineVm(L.Name(m.Name, m.NameAr), Fmt.Money(m.Amount)));

            Shifts.Clear();
            foreach (var s in d.OpenShifts) Shifts.Add(new ListLineVm(s.Register + " · " + s.OpenedBy, Fmt.Time(s.Since), L.T("Cash.Open"), "Ok"));

            // Alerts is cleared even without inventory rights, so no earlier alerts remain on
            // screen.
            Alerts.Clear();
            // Only the first ten alerts in the service's order are shown. An expiry date is
            // appended when present. "Out" and "Expired" are marked "Bad" and every other kind
            // "Warn".
            if (CanInventory)
                foreach (var a in (await _inventory.GetAlertsAsync()).Take(10))
                    Alerts.Add(new ListLineVm(L.Name(a.Item.NameEn, a.Item.NameAr), Fmt.Qty(a.Quantity) + " " + a.Item.UnitCode + (a.ExpiryDate is { } e ? " · " + Fmt.Date(e) : ""), L.T("Stock." + a.Kind), a.Kind is "Out" or "Expired" ? "Bad" : "Warn"));
        });
    }

    public override void OnLeave() => _timer.Stop();

    /// <summary>
    /// A null page, as on cards without a target, completes at once and does nothing.
    /// </summary>
    [RelayCommand]
    private Task Go(string? page) => page == null ? Task.CompletedTask : Ui.NavigateAsync(page);
}
