/*
 * Runs the kitchen display page: loads the active menu stations as tabs, fetches kitchen tickets
 * for the selected station and wraps each in a TicketVm for the view. Ticket status changes, undo
 * and reprint go through the kitchen and print services, and each is followed by a reload. Reloads
 * are triggered by KitchenChanged events, a 20-second timer, and changes to Station or
 * ShowFinished. A separate 30-second timer only calls Tick on the existing tickets without
 * fetching. LoadAsync starts both timers, and OnLeave stops them and ends the event subscription.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using GalreVik.Application.Abstractions;
using GalreVik.Application.Kitchen;
using GalreVik.Application.Menu;
using GalreVik.Application.Printing;
using GalreVik.Application.Security;
using GalreVik.Application.Common;
using GalreVik.App.Infrastructure;
using GalreVik.App.Views;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>Kitchen display (KDS) - live tickets filtered by station.</summary>
public sealed partial class KitchenVm : PageVm
{
    private readonly IKitchenService _kitchen;
    private readonly IMenuService _menu;
    private readonly IPrintService _print;
    private readonly ISettingsService _settings;
    private readonly IAuthorizationService _authz;
    /// <summary>
    /// Disposed in OnLeave, which ends event-driven reloads for this instance.
    /// </summary>
    private readonly IDisposable _subscription;
    /// <summary>
    /// Calls Tick on each loaded ticket every 30 seconds without fetching anything.
    /// </summary>
    private readonly DispatcherTimer _tick;
    /// <summary>
    /// Fetches tickets again every 20 seconds in case a KitchenChanged event is missed.
    /// </summary>
    private readonly DispatcherTimer _refresh;

    public ObservableCollection<StationTabVm> Stations { get; } = [];
    public ObservableCollection<TicketVm> Tickets { get; } = [];

    [ObservableProperty] private StationTabVm? _station;
    [ObservableProperty] private bool _showFinished;
    [ObservableProperty] private int _newCount;
    [ObservableProperty] private int _preparingCount;
    [ObservableProperty] private int _readyCount;

    public KitchenVm(IKitchenService kitchen, IMenuService menu, IPrintService print,
        ISettingsService settings, IAuthorizationService authz, IEventBus events)
    {
        _kitchen = kitchen;
        _menu = menu;
        _print = print;
        _settings = settings;
        _authz = authz;

        // Push updates from other stations; poll as a safety net.
        _subscription = events.Subscribe<KitchenChanged>(e => UiThread.Post(() => _ = RefreshAsync()));

        _tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _tick.Tick += (_, _) => { foreach (var t in Tickets) t.Tick(); };
        _refresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        _refresh.Tick += async (_, _) => await RefreshAsync();
    }

    public override string TitleKey => "Nav.Kitchen";
    public bool CanManage => _authz.Has("kitchen.manage");

    /// <summary>When true, this page was opened on a dedicated full-screen KDS window.</summary>
    public bool IsFullScreen { get; set; }

    public override async Task LoadAsync(object? parameter = null)
    {
        Stations.Clear();
        // The first tab has a null Id, which RefreshAsync passes unchanged to GetTicketsAsync.
        Stations.Add(new StationTabVm(null, L.T("Kitchen.AllStations")));
        foreach (var s in (await _menu.GetStationsAsync()).Where(s => s.IsActive))
            Stations.Add(new StationTabVm(s.Id, L.Name(s.NameEn, s.NameAr)));
        // Setting Station runs OnStationChanged, which marks the tab as selected and performs the
        // first refresh.
        Station = Stations[0];
        _tick.Start();
        _refresh.Start();
    }

    public override void OnLeave()
    {
        _tick.Stop();
        _refresh.Stop();
        _subscription.Dispose();
    }

    partial void OnStationChanged(StationTabVm? value)
    {
        // Tabs are matched by reference, so only this exact instance is marked as selected.
        foreach (var s in Stations) s.IsSelected = ReferenceEquals(s, value);
        // Not awaited, but RefreshAsync catches its own exceptions.
        _ = RefreshAsync();
    }

    partial void OnShowFinishedChanged(bool value) => _ = RefreshAsync();

    [RelayCommand]
    private void SelectStation(StationTabVm station) => Station = station;

    private async Task RefreshAsync()
    {
        try
        {
            var pos = _settings.Current<PosSettings>();
            var tickets = await _kitchen.GetTicketsAsync(Station?.Id, ShowFinished);
            // In finished mode only Completed and Cancelled tickets are kept, newest first by
            // CompletedAt or else CancelledAt. At most 40 are kept, so 55 finished tickets would
            // show 40.
            var selected = ShowFinished
                ? tickets.Where(t => t.Status is KitchenState.Completed or KitchenState.Cancelled)
                    .OrderByDescending(t => t.CompletedAt ?? t.CancelledAt).Take(40)
                : tickets.AsEnumerable();

            // The list is rebuilt from scratch on every refresh, and new TicketVm objects replace
            // the old ones.
            Tickets.Clear();
            foreach (var t in selected) Tickets.Add(new TicketVm(t, pos));

            // The counts use the full fetched list, not the 40-ticket cap. Accepted and Preparing
            // together make up the preparing count.
            NewCount = tickets.Count(t => t.Status == KitchenState.New);
            PreparingCount = tickets.Count(t => t.Status is KitchenState.Accepted or KitchenState.Preparing);
            ReadyCount = tickets.Count(t => t.Status == KitchenState.Ready);
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed so that timer and event handlers never throw.
            // Nothing is logged when Ui.Log is null.
            Ui.Log?.Warn("Kitchen refresh failed", ex: ex);
        }
    }

    private async Task SetAsync(TicketVm ticket, KitchenState state)
    {
        // The view refreshes only when RunAsync reports success.
        if (await RunAsync(() => _kitchen.SetStatusAsync(ticket.Ticket.Id, state)))
            await RefreshAsync();
    }

    /// <summary>
    /// Each command passes its target state to SetAsync.
    /// </summary>
    [RelayCommand] private Task Accept(TicketVm t) => SetAsync(t, KitchenState.Accepted);
    [RelayCommand] private Task Start(TicketVm t) => SetAsync(t, KitchenState.Preparing);
    [RelayCommand] private Task Ready(TicketVm t) => SetAsync(t, KitchenState.Ready);
    [RelayCommand] private Task Complete(TicketVm t) => SetAsync(t, KitchenState.Completed);

    /// <summary>Steps a ticket back one state - bump mistakes happen in a busy kitchen.</summary>
    [RelayCommand]
    private Task Undo(TicketVm t) => SetAsync(t, t.Ticket.Status switch
    {
        KitchenState.Completed => KitchenState.Ready,
        KitchenState.Ready => KitchenState.Preparing,
        KitchenState.Preparing => KitchenState.Accepted,
        _ => KitchenState.New,
    });

    [RelayCommand]
    private async Task Reprint(TicketVm t)
    {
        var results = await _print.PrintKitchenTicketsAsync([t.Ticket.Id], reprint: true);
        // If no print results come back, All returns true, so an empty result also shows the
        // no-printer warning.
        if (results.All(r => r.Skipped)) Ui.Toast(L.T("Kitchen.NoPrinter"), Infrastructure.ToastKind.Warning);
        else if (results.Any(r => !r.Success)) Ui.Toast(L.T("Pos.KitchenPrintFailed"), Infrastructure.ToastKind.Error);
        else Ui.Toast(L.T("Kitchen.Reprinted"), Infrastructure.ToastKind.Success);
        // Refreshes even when printing failed.
        await RefreshAsync();
    }

    /// <summary>Detaches the KDS into its own full-screen window (e.g. for a wall monitor).</summary>
    [RelayCommand]
    private void OpenWindow()
    {
        // The view model is resolved from the service provider, and the cast assumes KitchenVm is
        // registered there.
        var vm = (KitchenVm)Ui.Services.GetService(typeof(KitchenVm))!;
        vm.IsFullScreen = true;
        var window = new KitchenWindow { DataContext = vm };
        // Closing the window stops that view model's timers and disposes its subscription.
        window.Closed += (_, _) => vm.OnLeave();
        window.Show();
        // Loading starts after the window is shown and is not awaited.
        _ = vm.LoadAsync();
    }
}
