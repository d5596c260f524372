/*
 * Shows the active dining areas as tabs, each holding the tables the table service's map assigns
 * to it, and runs table, order and layout actions against the selected table or area. LoadAsync
 * rebuilds every tab and item from the services and restores the previous selection by id. A
 * table-change event and a 45-second timer both trigger reloads, but only outside edit mode,
 * because a reload would replace items whose moved positions have not yet been saved. Each action
 * shows a dialog, calls a service through RunAsync or a form dialog's save callback, and reloads
 * on success. OnLeave stops the timer and ends the event subscription.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Application.Orders;
using GalreVik.Application.Security;
using GalreVik.Application.Tables;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Security;
using GalreVik.Domain.Tables;
using GalreVik.App.Infrastructure;
using GalreVik.App.ViewModels.Dialogs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>Floor map with area tabs, live state, and table actions.</summary>
public sealed partial class TablesVm : PageVm
{
    readonly ITableService _tables;
    readonly IOrderService _orders;
    readonly IAuthorizationService _authz;
    readonly IDisposable _subscription;
    readonly System.Windows.Threading.DispatcherTimer _timer;

    public ObservableCollection<AreaTabVm> Areas { get; } = [];
    [ObservableProperty] AreaTabVm? _selectedArea;
    [ObservableProperty] TableItemVm? _selected;
    [ObservableProperty] bool _editMode;

    public TablesVm(ITableService tables, IOrderService orders, IAuthorizationService authz, IEventBus events)
    {
        _tables = tables;
        _orders = orders;
        _authz = authz;
        // The reload is posted to the UI thread because LoadAsync changes the bound Areas
        // collection; it is started without being awaited.
        _subscription = events.Subscribe<TablesChanged>(e => UiThread.Post(() =>
        {
            if (!EditMode) _ = LoadAsync();
        }));
        // The timer is only created here; each LoadAsync starts it, so it is running again after
        // OnLeave stopped it once the page loads.
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(45) };
        _timer.Tick += async (_, _) => { if (!EditMode) await LoadAsync(); };
    }

    public override string TitleKey => "Nav.Tables";
    public bool CanManage => _authz.Has("tables.manage");
    /// <summary>
    /// Joins the localized name of every TableStatus value with three spaces.
    /// </summary>
    public string Legend => string.Join("   ", Enum.GetValues<TableStatus>().Select(s => Loc.Instance.Enum(s)));
    /// <summary>
    /// Available and Occupied are counted across all tabs on every read, which is why LoadAsync
    /// raises their change notifications itself.
    /// </summary>
    public int Available => Areas.SelectMany(a => a.Tables).Count(t => t.Table.Status == TableStatus.Available);
    public int Occupied => Areas.SelectMany(a => a.Tables).Count(t => t.Table.Status == TableStatus.Occupied);

    public override async Task LoadAsync(object? parameter = null)
    {
        _timer.Start();
        await RunAsync(async () =>
        {
            var map = await _tables.GetMapAsync();
            // Only active areas get a tab, so tables whose AreaId matches no active area appear on
            // no tab.
            var areas = (await _tables.GetAreasAsync()).Where(a => a.IsActive).ToList();
            // The ids are kept before Clear because the old tab and item objects are discarded and
            // rebuilt.
            var selectedArea = SelectedArea?.Area.Id;
            var selectedTable = Selected?.Table.Id;
            Areas.Clear();
            foreach (var area in areas)
            {
                var tab = new AreaTabVm(area);
                foreach (var t in map.Where(t => t.Table.AreaId == area.Id)) tab.Tables.Add(new TableItemVm(t));
                Areas.Add(tab);
            }
            // Falls back to the first tab when the old area is gone; with no active areas
            // SelectedArea becomes null.
            SelectedArea = Areas.FirstOrDefault(a => a.Area.Id == selectedArea) ?? Areas.FirstOrDefault();
            // The search covers every tab, and Selected becomes null if the table no longer
            // appears.
            Selected = Areas.SelectMany(a => a.Tables).FirstOrDefault(t => t.Table.Id == selectedTable);
            OnPropertyChanged(nameof(Available));
            OnPropertyChanged(nameof(Occupied));
        });
    }

    public override void OnLeave()
    {
        _timer.Stop();
        _subscription.Dispose();
    }

    partial void OnSelectedAreaChanged(AreaTabVm? value)
    {
        // Compares references, since tabs are new objects after each load; exactly one tab, or
        // none, is flagged.
        foreach (var a in Areas) a.IsSelected = ReferenceEquals(a, value);
    }

    partial void OnSelectedChanged(TableItemVm? oldValue, TableItemVm? newValue)
    {
        if (oldValue is not null) oldValue.IsSelected = false;
        if (newValue is not null) newValue.IsSelected = true;
    }

    [RelayCommand] void SelectArea(AreaTabVm area) => SelectedArea = area;

    // ---- Table actions ----------------------------------

    [RelayCommand]
    async Task Click(TableItemVm table)
    {
        // Selecting comes first, so in edit mode a click only selects the table.
        Selected = table;
        if (EditMode) return;
        // An existing order opens in the POS; otherwise a new order starts only for a table that
        // is not OutOfService and only with the order.create permission; in every other case nothing
        // happens.
        if (table.Order is not null)
            await Ui.NavigateAsync("pos", new PosOpenOrder(table.Order.Id));
        else if (table.Table.Status != TableStatus.OutOfService && _authz.Has("order.create"))
            await Ui.NavigateAsync("pos", new PosNewTableOrder(table.Table.Id));
    }

    [RelayCommand]
    async Task SetStatus(string status)
    {
        if (Selected is null) return;
        // The status name comes from the command parameter and must match a TableStatus member, or
        // Enum.Parse throws.
        var target = Enum.Parse<TableStatus>(status);
        string? note = null;
        if (target == TableStatus.Reserved)
        {
            // Reserving asks for a note first; cancelling (null) leaves the status unchanged.
            note = await Ui.ShowAsync<string?>(new PromptDialogVm(L.T("Tables.Reserve"), L.T("Tables.ReservedFor")));
            if (note is null) return;
        }
        // RunAsync returns whether the call succeeded, and only success triggers a reload.
        if (await RunAsync(() => _tables.SetStatusAsync(Selected.Table.Id, target, note))) await LoadAsync();
    }

    [RelayCommand]
    async Task Transfer()
    {
        var order = Selected?.Order;
        if (order is null) return;
        // The picker returns the target table id, or null on cancel.
        var target = await Ui.ShowAsync<Guid?>(new TablePickerDialogVm());
        if (target is null) return;
        if (await RunAsync(() => _orders.TransferTableAsync(order.Id, target.Value), "Tables.Transferred")) await LoadAsync();
    }

    [RelayCommand]
    async Task Merge()
    {
        var order = Selected?.Order;
        if (order is null) return;
        // The recall dialog gets the current order id and returns the other order to merge with,
        // or null.
        var other = await Ui.ShowAsync<Order?>(new RecallDialogVm(order.Id));
        if (other is null) return;
        if (await RunAsync(() => _orders.MergeAsync(order.Id, other.Id), "Pos.Merged")) await LoadAsync();
    }

    [RelayCommand]
    async Task Waiter()
    {
        if (Selected is null) return;
        // The user service is resolved at call time from the app's service provider.
        var users = await Ui.Services.GetRequiredServiceSafe<IUserService>().GetActiveUsersAsync();
        var form = new FormVm();
        var choice = form.Add(new ChoiceFieldVm { Label = L.T("Tables.Waiter"), Span = 2 });
        // A leading None option with a null value allows clearing the waiter; the current WaiterId
        // is preselected.
        choice.With([new Option(null, L.T("Common.None")),
                     .. users.OrderBy(u => u.FullName).Select(u => new Option(u.Id, u.DisplayName(L.IsArabic)))],
            Selected.Table.WaiterId);
        var table = Selected.Table;
        var dialog = new FormDialogVm(L.F("Tables.WaiterFor", table.Name), form,
            () => _tables.AssignWaiterAsync(table.Id, choice.Get<Guid?>()), width: 440);
        if (await Ui.ShowAsync(dialog) is true) await LoadAsync();
    }

    [RelayCommand]
    async Task Notes()
    {
        if (Selected is null) return;
        var table = Selected.Table;
        var text = await Ui.ShowAsync<string?>(new PromptDialogVm(L.T("Tables.Notes"), table.Name, table.Notes));
        if (text is null) return;
        if (await RunAsync(() => _tables.SetNotesAsync(table.Id, text))) await LoadAsync();
    }

    [RelayCommand]
    async Task Guests()
    {
        const int maxGuests = 500;
        var order = Selected?.Order;
        if (order is null) return;
        // The keypad allows whole numbers up to 500, so the cast to int loses nothing.
        var guests = await Ui.ShowAsync<decimal?>(new KeypadDialogVm(L.T("Pos.Guests"), order.Guests, allowDecimal: false,
            max: maxGuests));
        if (guests is null) return;
        if (await RunAsync(() => _orders.SetDetailsAsync(order.Id,
                new OrderDetails { Guests = (int)guests.Value }))) await LoadAsync();
    }

    [RelayCommand]
    async Task ToggleEdit()
    {
        // Leaving edit mode saves the layout; entering it only sets the flag.
        if (EditMode)
        {
            // Leaving edit mode persists every table's layout.
            var tables = Areas.SelectMany(a => a.Tables).Select(t =>
            {
                // Copies the item's edited position and size back onto its DiningTable before
                // saving.
                t.Table.X = t.X; t.Table.Y = t.Y; t.Table.Width = t.Width; t.Table.Height = t.Height;
                return t.Table;
            }).ToList();
            var ok = await RunAsync(() => _tables.SaveLayoutAsync(tables), "Tables.LayoutSaved");
            // If the save fails, edit mode stays on and the map is not reloaded, keeping the moves.
            if (ok) EditMode = false;
            if (ok) await LoadAsync();
        }
        else EditMode = true;
    }

    [RelayCommand]
    async Task AddTable()
    {
        // With no area selected there is nowhere to put a table, so the area dialog opens instead.
        if (SelectedArea is null) { await AddArea(); return; }
        // A new table starts at 30,30 in the selected area.
        await EditTableAsync(new DiningTable { AreaId = SelectedArea.Area.Id, X = 30, Y = 30 });
    }

    [RelayCommand] Task EditTable() => Selected is null ? Task.CompletedTask : EditTableAsync(Selected.Table);

    async Task EditTableAsync(DiningTable table)
    {
        const int minSeats = 1, maxSeats = 100;
        var form = new FormVm();
        var name = form.Add(new TextFieldVm { Label = L.T("Tables.Name"), Required = true, Value = table.Name });
        var seats = form.Add(new NumberFieldVm { Label = L.T("Tables.SeatsLabel"), Required = true,
            Min = minSeats, Max = maxSeats, Decimals = 0, Text = table.Seats.ToString() });
        var area = form.Add(new ChoiceFieldVm { Label = L.T("Tables.Area"), Required = true })
            .With(Areas.Select(a => new Option(a.Area.Id, a.Name)), table.AreaId);
        var shape = form.Add(new ChoiceFieldVm { Label = L.T("Tables.Shape") })
            .With(Enum.GetValues<TableShape>().Select(s => new Option(s, L.Enum(s))), table.Shape);
        var active = form.Add(new BoolFieldVm { Label = L.T("Common.Active"), Value = table.IsActive });

        // An empty Name chooses the Add title; otherwise the title is Edit.
        var dialog = new FormDialogVm(L.T(table.Name.Length == 0 ? "Tables.Add" : "Tables.Edit"), form, async () =>
        {
            // The entity is changed only when the dialog saves; for EditTable this is the selected
            // item's own DiningTable.
            table.Name = name.Value;
            table.Seats = (int)seats.Value;
            table.AreaId = area.Get<Guid>();
            table.Shape = shape.Get<TableShape>();
            table.IsActive = active.Value;
            // A rectangular table is kept wider than tall: height 80 and width 60 become width
            // 136.
            if (table.Shape == TableShape.Rectangle && table.Width <= table.Height) table.Width = table.Height * 1.7;
            // Other shapes become square on the larger side, capped at 140: 200x80 becomes
            // 140x140; if neither side is above 0 both become 110.
            if (table.Shape != TableShape.Rectangle) table.Width = table.Height = Math.Max(table.Width, table.Height) is > 0 and var side ? Math.Min(side, 140) : 110;
            await _tables.SaveTableAsync(table);
        }, width: 520);
        if (await Ui.ShowAsync(dialog) is true) await LoadAsync();
    }

    [RelayCommand]
    async Task AddArea()
    {
        var form = new FormVm();
        var en = form.Add(new TextFieldVm { Label = L.T("Common.NameEn"), LeftToRight = true });
        var ar = form.Add(new TextFieldVm { Label = L.T("Common.NameAr") });
        var dialog = new FormDialogVm(L.T("Tables.AddArea"), form, () =>
            _tables.SaveAreaAsync(new TableArea { NameEn = en.Value, NameAr = ar.Value, DisplayOrder = Areas.Count + 1 }),
            width: 520);
        if (await Ui.ShowAsync(dialog) is true) await LoadAsync();
    }

    [RelayCommand]
    async Task RenameArea()
    {
        if (SelectedArea is null) return;
        var area = SelectedArea.Area;
        var form = new FormVm();
        var en = form.Add(new TextFieldVm { Label = L.T("Common.NameEn"), LeftToRight = true, Value = area.NameEn });
        var ar = form.Add(new TextFieldVm { Label = L.T("Common.NameAr"), Value = area.NameAr });
        var active = form.Add(new BoolFieldVm { Label = L.T("Common.Active"), Value = area.IsActive });
        var dialog = new FormDialogVm(L.T("Tables.EditArea"), form, () =>
        {
            // The area is updated only on save; marking it inactive removes its tab on the next
            // load.
            area.NameEn = en.Value; area.NameAr = ar.Value; area.IsActive = active.Value;
            return _tables.SaveAreaAsync(area);
        }, width: 520);
        if (await Ui.ShowAsync(dialog) is true) await LoadAsync();
    }
}
