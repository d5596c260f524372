/*
 * Builds the inventory section as a tabbed page whose tabs are list pages. Each tab fetches its
 * rows from IInventoryService, declares its columns once, and registers toolbar and selection
 * actions only for the permissions held when it is constructed. The item, count and waste dialogs
 * reload the items list only when the dialog reports a save. A Guid parameter brings the items tab
 * forward, and the items tab then selects the row with that Id after its own load. The movements
 * tab re-fetches whenever its date-range or type filter changes.
 */
using GalreVik.Application.Inventory;
using GalreVik.Application.Security;
using GalreVik.App.Infrastructure;
using GalreVik.Domain.Inventory;
using Microsoft.Extensions.DependencyInjection;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>
/// The inventory section — items, stock alerts, the movement ledger,
/// waste, adjustments and units.
/// </summary>
public sealed class InventoryPageVm : TabsPageVm
{
    public InventoryPageVm(IServiceProvider services, IAuthorizationService authz)
    {
        // ActivatorUtilities resolves each tab's constructor arguments from the provider even if
        // the tab type is not registered itself; the order of these Adds is the tab order, and
        // LoadAsync depends on the items tab being index 0.
        Tabs.Add(ActivatorUtilities.CreateInstance<InventoryItemsVm>(services));
        Tabs.Add(ActivatorUtilities.CreateInstance<StockAlertsVm>(services));
        Tabs.Add(ActivatorUtilities.CreateInstance<MovementsVm>(services));
        Tabs.Add(ActivatorUtilities.CreateInstance<WasteVm>(services));
        Tabs.Add(ActivatorUtilities.CreateInstance<AdjustmentsVm>(services));
        Tabs.Add(ActivatorUtilities.CreateInstance<UnitsVm>(services));
    }

    public override string TitleKey => "Nav.Inventory";

    /// <summary>A bare item id from a deep link opens the items tab on it.</summary>
    public override Task LoadAsync(object? parameter = null)
    {
        // The tab is switched before the base load runs, so the items tab is current when the
        // parameter is passed on; any other parameter leaves the selected tab unchanged.
        if (parameter is Guid) SelectedTab = Tabs[0];
        return base.LoadAsync(parameter);
    }
}

/// <summary>The item master file.</summary>
public sealed class InventoryItemsVm : ListPageVm<InventoryItem>
{
    private readonly IInventoryService _inventory;
    private readonly IAuthorizationService _authz;

    /// <summary>
    /// Permissions are read once here, so actions added or withheld stay that way for the life of
    /// this instance.
    /// </summary>
    public InventoryItemsVm(IInventoryService inventory, IAuthorizationService authz)
    {
        _inventory = inventory;
        _authz = authz;
        Columns.Add(Col("Col.Sku", i => i.Sku, width: 110));
        Columns.Add(Col("Col.Name", i => L.Name(i.NameEn, i.NameAr), star: true));
        Columns.Add(Col("Col.Type", i => L.Enum(i.Type), width: 130));
        Columns.Add(Col("Col.Quantity", i => Fmt.Qty(i.Quantity), width: 100,
            align: CellAlign.End));
        Columns.Add(Col("Col.Unit", i => i.UnitCode, width: 70));
        Columns.Add(Col("Col.MinQuantity", i => Fmt.Qty(i.MinQuantity), width: 90,
            align: CellAlign.End));
        Columns.Add(Col("Col.AvgCost", i => Fmt.Money(i.AverageCost), width: 100,
            align: CellAlign.End));
        // Negative quantities count as zero for value: quantity 10 at cost 2.5 shows 25, while
        // quantity -4 at 2.5 shows 0 rather than -10.
        Columns.Add(Col("Col.Value", i => Fmt.Money(Math.Max(0, i.Quantity) * i.AverageCost),
            width: 110, align: CellAlign.End));
        // Precedence is inactive, then out, then low, then ok; the style selector below follows
        // the same order so text and colour always agree.
        Columns.Add(Col("Col.Status", i => !i.IsActive ? L.T("Common.Inactive")
            : i.IsOut ? L.T("Stock.Out") : i.IsLow ? L.T("Stock.Low") : L.T("Stock.Ok"),
            width: 100, badge: i => !i.IsActive ? "Muted" : i.IsOut ? "Bad" : i.IsLow ? "Warn" : "Ok"));
        if (authz.Has("inventory.manage"))
        {
            // The new item has an empty Sku, which is what makes EditAsync treat it as new; PCS is
            // its preselected unit.
            Action("Inv.AddItem", "\uE710", () => EditAsync(new InventoryItem { UnitCode = "PCS" }));
            SelectionAction("Common.Edit", "\uE70F", EditAsync);
        }
        // Counting a shelf back to reality.
        if (authz.Has("stock.adjust"))
            SelectionAction("Inv.Count", "\uE8EF", async item =>
            {
                // The count dialog is given a one-element collection; the list reloads only on
                // true, so a cancelled dialog (false or null) leaves rows as they were.
                if (await Ui.ShowAsync(await StockCountDialogVm.CreateAsync([item])) is true) await LoadAsync();
            });

        // Waste is recorded against one item from here.
        if (authz.Has("waste.record"))
            SelectionAction("Inv.RecordWaste", "\uE74D", async item =>
            {
                if (await Ui.ShowAsync(await WasteDialogVm.CreateAsync(item)) is true) await LoadAsync();
            });

        // History is offered to every user, with no permission check.
        SelectionAction("Inv.History", "\uE81C", i => Ui.ShowAsync(new MovementsDialogVm(i)));
    }

    public override string TitleKey => "Inv.Items";

    /// <summary>
    /// Inactive items are fetched too and shown dimmed through IsMuted rather than hidden.
    /// </summary>
    protected override async Task<IEnumerable<InventoryItem>> FetchAsync() =>
        await _inventory.GetItemsAsync(includeInactive: true);

    protected override bool IsMuted(InventoryItem item) => !item.IsActive;

    /// <summary>Deep link to one item by id.</summary>
    public override async Task LoadAsync(object? parameter = null)
    {
        await base.LoadAsync(parameter);
        // The row lookup runs after the base load so it searches fresh rows; an id with no match
        // sets SelectedRow to null.
        if (parameter is Guid id)
            SelectedRow = Rows.FirstOrDefault(r => ((InventoryItem)r.Item).Id == id);
    }

    /// <summary>The average cost may be typed in only for a new item or one
    /// that has never been costed; the opening quantity only for a new item.</summary>
    protected override async Task EditAsync(InventoryItem item)
    {
        // The right is checked again here as well as when the actions were registered, so any
        // caller without it gets no dialog.
        if (!_authz.Has("inventory.manage")) return;
        var units = await _inventory.GetUnitsAsync();
        var suppliers = await Ui.Services.GetRequiredService<GalreVik.Application.Purchasing.IPurchasingService>().GetSuppliersAsync();
        // An empty Sku is the only sign of a new item; isNew drives the unit lock, cost and
        // opening fields, the title and the opening quantity sent on save.
        var isNew = item.Sku.Length == 0;
        var form = new FormVm();
        var sku = form.Add(new TextFieldVm { Label = L.T("Col.Sku"), Required = true, Value = item.Sku, LeftToRight = true });
        // Reads like an item code in any language, so it reads left to right.
        var barcode = form.Add(new TextFieldVm { Label = L.T("Col.Barcode"), Value = item.Barcode ?? "", LeftToRight = true });
        var en = form.Add(new TextFieldVm { Label = L.T("Common.NameEn"), Value = item.NameEn, LeftToRight = true });
        var ar = form.Add(new TextFieldVm { Label = L.T("Common.NameAr"), Value = item.NameAr });
        var type = form.Add(new ChoiceFieldVm { Label = L.T("Col.Type") }.With(
            [.. Enum.GetValues<InventoryItemType>().Select(t => new Option(t, L.Enum(t)))], item.Type));
        // Only active non-packaging units are offered, and the stock unit can be chosen only while
        // creating an item.
        var unit = form.Add(new ChoiceFieldVm { Label = L.T("Inv.StockUnit"), Required = true,
            IsEnabled = isNew }.With(
            [.. units.Where(u => u.IsActive && !u.IsPackaging).Select(
                u => new Option(u.Code, u.Code + " — " + L.Name(u.NameEn, u.NameAr)))],
            item.UnitCode));
        // A zero cost shows as blank, and the field is editable only for a new item or one with
        // zero average cost.
        var cost = form.Add(new NumberFieldVm { Label = L.T("Col.AvgCost"),
            Decimals = 6,
            Text = item.AverageCost == 0 ? "" : Fmt.Number(item.AverageCost),
            IsEnabled = isNew || item.AverageCost == 0 });
        // Opening quantity is hidden for existing items and ignored for them on save.
        var opening = form.Add(new NumberFieldVm { Label = L.T("Inv.OpeningQty"),
            Decimals = 3, IsVisible = isNew });
        var min = form.Add(new NumberFieldVm { Label = L.T("Col.MinQuantity"),
            Decimals = 3, Text = Fmt.Number(item.MinQuantity) });
        var max = form.Add(new NumberFieldVm { Label = L.T("Inv.MaxQty"),
            Decimals = 3,
            Text = item.MaxQuantity is { } maxQty ? Fmt.Number(maxQty) : "" });
        var supplier = form.Add(new ChoiceFieldVm { Label = L.T("Col.Supplier") }.With(
            [new Option(null, L.T("Common.None")), .. Choices.Bilingual(suppliers, s => s.Id)],
            item.SupplierId));
        // Only the first pack unit is shown; saving replaces the whole PackUnits list with at most
        // one entry.
        var packUnit = form.Add(new ChoiceFieldVm { Label = L.T("Inv.PackUnit"),
            Hint = L.T("Inv.PackHint") }.With(
            [new Option(null, L.T("Common.None")),
             .. units.Where(u => u.IsPackaging).Select(u => new Option(u.Code, u.Code))],
            item.PackUnits.FirstOrDefault()?.UnitCode));
        var packFactor = form.Add(new NumberFieldVm { Label = L.T("Inv.PackFactor"),
            Decimals = 3,
            Text = item.PackUnits.FirstOrDefault() is { } pu ? Fmt.Number(pu.Factor) : "" });
        var expiry = form.Add(new BoolFieldVm { Label = L.T("Inv.TrackExpiry"), Value = item.TrackExpiry });
        var active = form.Add(new BoolFieldVm { Label = L.T("Common.Active"), Value = item.IsActive });
        var notes = form.Add(new TextFieldVm { Label = L.T("Common.Notes"), Value = item.Notes ?? "", Span = 2 });

        var saved = await Ui.ShowAsync(new FormDialogVm(L.T(isNew ? "Inv.AddItem" : "Inv.EditItem"),
            form, () =>
            {
                // The form writes to the result of Json.Clone, so item itself is not assigned to
                // by this callback.
                var i = GalreVik.Application.Common.Json.Clone(item);
                i.Sku = sku.Value.Trim();
                i.Barcode = barcode.Trimmed;
                i.NameEn = en.Value.Trim();
                i.NameAr = ar.Value.Trim();
                i.Type = type.Get<InventoryItemType>();
                // With no unit chosen, PCS is stored.
                i.UnitCode = unit.Get<string>() ?? "PCS";
                // Cost is written back under the same condition that enabled its field, so an
                // already costed item keeps its average even if the field holds text.
                if (isNew || item.AverageCost == 0) i.AverageCost = cost.Value;
                i.MinQuantity = min.Value;
                i.MaxQuantity = max.NullableValue;
                i.SupplierId = supplier.Get<Guid?>();
                // A pack unit is stored only when a code is chosen and the factor is positive: a
                // code with factor 12 gives one entry, while factor 0 or no code gives an empty
                // list.
                i.PackUnits = packUnit.Get<string>() is { } packCode && packFactor.Value > 0
                    ? [new PackUnit { UnitCode = packCode, Factor = packFactor.Value }] : [];
                i.TrackExpiry = expiry.Value;
                i.IsActive = active.Value;
                i.Notes = notes.Trimmed;
                // Edits always send 0 as the opening quantity.
                return _inventory.SaveItemAsync(i, isNew ? opening.Value : 0);
            }, 700, "Common.Save"));
        if (saved is true) await LoadAsync();
    }
}

/// <summary>Items at or past their reorder point — and expired/expiring lots.</summary>
public sealed class StockAlertsVm : ListPageVm<Application.Inventory.StockAlert>
{
    private readonly IInventoryService _inventory;

    public StockAlertsVm(IInventoryService inventory)
    {
        _inventory = inventory;
        // The label key is built from Kind; Out and Expired are styled Bad and every other kind
        // Warn.
        Columns.Add(Col("Col.Status", a => L.T("Stock." + a.Kind), width: 120,
            badge: a => a.Kind is "Out" or "Expired" ? "Bad" : "Warn"));
        Columns.Add(Col("Col.Sku", a => a.Item.Sku, width: 110));
        Columns.Add(Col("Col.Name", a => L.Name(a.Item.NameEn, a.Item.NameAr), star: true));
        // Quantity is shown with the item's unit code because alerts mix units.
        Columns.Add(Col("Col.Quantity", a => Fmt.Qty(a.Quantity) + " " + a.Item.UnitCode,
            width: 130, align: CellAlign.End));
        Columns.Add(Col("Col.MinQuantity", a => Fmt.Qty(a.Item.MinQuantity), width: 100,
            align: CellAlign.End));
        // Alerts without an expiry date leave this cell blank.
        Columns.Add(Col("Inv.Expiry", a => a.ExpiryDate is { } d ? Fmt.Date(d) : "", width: 110));
    }

    public override string TitleKey => "Inv.Alerts";

    protected override async Task<IEnumerable<Application.Inventory.StockAlert>> FetchAsync() =>
        await _inventory.GetAlertsAsync();
}

/// <summary>The movement ledger, filterable by date range and movement type.</summary>
public sealed class MovementsVm : ListPageVm<InventoryTransaction>
{
    private readonly IInventoryService _inventory;

    public DateRangeFilterVm Filter { get; }
    public override object? FilterContent => Filter;

    public MovementsVm(IInventoryService inventory)
    {
        _inventory = inventory;
        // Any change to the filter triggers a fresh LoadAsync.
        Filter = new DateRangeFilterVm(() => LoadAsync(), 7);
        // The first option carries a null value, which means no type restriction; it is selected
        // by default below.
        Filter.Statuses.Add(new Option(null, L.T("Common.All")));
        foreach (StockMovementType t in Enum.GetValues<StockMovementType>())
            Filter.Statuses.Add(new Option(t, L.Enum(t)));
        Filter.Status = Filter.Statuses[0];
        // The ledger's columns are added through MovementColumns rather than in this constructor.
        MovementColumns.Add(this);
    }

    public override string TitleKey => "Inv.Movements";

    /// <summary>
    /// The `as StockMovementType?` cast turns the All option's null into a null Type, so the query
    /// covers every movement type.
    /// </summary>
    protected override async Task<IEnumerable<InventoryTransaction>> FetchAsync() =>
        await _inventory.GetMovementsAsync(new MovementQuery
        {
            From = Filter.FromDate,
            To = Filter.ToDate,
            Type = Filter.Status?.Value as StockMovementType?
        });
}
