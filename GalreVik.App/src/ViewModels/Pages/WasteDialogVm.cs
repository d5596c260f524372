/*
 * Builds and runs a form dialog that records one waste event. CreateAsync loads stock items, the
 * POS menu and active waste reasons, then builds all fields up front. Choosing Ingredient or
 * MenuItem only toggles which fields are visible. Picking a stock item rebuilds the unit choices.
 * Save checks the form and sends a WasteRequest whose shape depends on the source. On success it
 * shows a toast and closes with true, which the waste list uses as its signal to reload.
 */
using GalreVik.Domain.Menu;
using GalreVik.App.Infrastructure;
using GalreVik.Application.Inventory;
using GalreVik.Application.Menu;
using GalreVik.Application.Common;
using Microsoft.Extensions.DependencyInjection;
using GalreVik.Domain.Inventory;
using GalreVik.Domain.Settings;
using CommunityToolkit.Mvvm.Input;

namespace GalreVik.App.ViewModels.Pages;

// ─── Waste record dialog ────────────────────────────────────
public sealed partial class WasteDialogVm : DialogVm
{
    public FormVm Form { get; } = new();
    /// <summary>
    /// These are assigned only in CreateAsync, so an instance built any other way has null fields.
    /// </summary>
    private ChoiceFieldVm _source = null!, _item = null!, _menuItem = null!, _unit = null!, _reason = null!;
    private NumberFieldVm _qty = null!;
    private TextFieldVm _notes = null!;
    /// <summary>
    /// Kept so that UpdateUnits can find the selected item's base unit and pack units without
    /// another fetch.
    /// </summary>
    private List<InventoryItem> _stock = [];

    public override double DialogWidth => 620;

    public static async Task<WasteDialogVm> CreateAsync(InventoryItem? preselected)
    {
        var L = Infrastructure.Loc.Instance;
        var vm = new WasteDialogVm { Title = L.T("Inv.RecordWaste") };
        IInventoryService inventory = Ui.Services.GetRequiredService<IInventoryService>();
        vm._stock = (await inventory.GetItemsAsync()).ToList();
        List<GalreVik.Domain.Menu.MenuItem> menuItems = (await Ui.Services.GetRequiredService<IMenuService>().GetPosMenuAsync()).Items;

        var f = vm.Form;
        vm._source = f.Add(new ChoiceFieldVm { Label = L.T("Waste.Source"), Span = 2 }).With([
            new Option(WasteSource.InventoryItem, L.T("Waste.Ingredient")),
            new Option(WasteSource.MenuItem, L.T("Waste.MenuItem"))], WasteSource.InventoryItem);
        vm._item = f.Add(new ChoiceFieldVm { Label = L.T("Col.Item"), Span = 2 }).With(
            vm._stock.Select(i => new Option(i.Id, $"{L.Name(i.NameEn, i.NameAr)} ({i.Sku})")), preselected?.Id);
        // Starts hidden because the source defaults to Ingredient. An item without variants gives
        // one option with a null variant id, and an item with variants gives one option per active
        // variant. Every option value is a (Guid, Guid?) tuple, which Save casts back.
        vm._menuItem = f.Add(new ChoiceFieldVm { Label = L.T("Col.Item"), Span = 2, IsVisible = false }).With(
            menuItems.SelectMany<GalreVik.Domain.Menu.MenuItem, Option>(i => i.Variants.Count == 0
                ? [new Option((i.Id, (Guid?)null), L.Name(i.NameEn, i.NameAr))]
                : i.Variants.Where(v => v.IsActive).Select(v => new Option(
                    (i.Id, (Guid?)v.Id), $"{L.Name(i.NameEn, i.NameAr)} ({L.Name(v.NameEn, v.NameAr)})"))));
        vm._qty = f.Add(new NumberFieldVm { Label = L.T("Col.Quantity"), Required = true, Min = 0.001m, Decimals = 3 });
        vm._unit = f.Add(new ChoiceFieldVm { Label = L.T("Col.Unit") });
        vm._reason = f.Add(new ChoiceFieldVm { Label = L.T("Col.Reason"), Required = true, Span = 2 })
            .With(Ui.Services.GetRequiredService<ISettingsService>().Current<PosSettings>()
                .WasteReasons.Where(r => r.IsActive).Select(r => new Option(r.Code, L.Name(r.NameEn, r.NameAr))));
        vm._notes = f.Add(new TextFieldVm { Label = L.T("Common.Notes"), Span = 2 });

        // The handlers are attached only after all fields exist, so the initial With calls do not
        // fire them.
        vm._source.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ChoiceFieldVm.Selected)) vm.SourceChanged(); };
        vm._item.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ChoiceFieldVm.Selected)) vm.UpdateUnits(); };
        // Runs once up front so a preselected item already shows its units.
        vm.UpdateUnits();
        return vm;
    }

    private void SourceChanged()
    {
        bool menu = _source.Get<WasteSource>() == WasteSource.MenuItem;
        _item.IsVisible = !menu;
        _menuItem.IsVisible = menu;
        // Units only apply to ingredients, so the unit field is hidden for menu items.
        _unit.IsVisible = !menu;
        UpdateUnits();
    }

    private void UpdateUnits()
    {
        var stock = _stock.FirstOrDefault(i => i.Id == _item.Get<Guid>());
        // Mass and volume units expand to their pair, and any pack units are added after them. For
        // example, base "G" plus pack "BOX" gives KG, G, BOX. Distinct drops repeats. If no stock
        // item matches the selection, the list is empty.
        IEnumerable<string> units = stock is null ? [] : (stock.UnitCode.ToUpperInvariant() switch
        {
            "KG" or "G" => ["KG", "G"],
            "L" or "ML" => ["L", "ML"],
            _ => new[] { stock.UnitCode }
        }).Concat(stock.PackUnits.Select(p => p.UnitCode)).Distinct();
        _unit.With(units.Select(u => new Option(u, u)), stock?.UnitCode);
    }

    /// <summary>
    /// The toolkit turns this method into a SaveCommand for the view to bind to.
    /// </summary>
    [RelayCommand]
    private async Task Save()
    {
        Error = null;
        if (!Form.Validate()) return;
        bool menu = _source.Get<WasteSource>() == WasteSource.MenuItem;
        // Neither item field is marked Required, so this check is the only one that ensures an
        // item was chosen for the visible source.
        if (menu ? _menuItem.Selected is null : _item.Selected is null) { Error = Loc.Instance.T("Val.SelectItem"); return; }
        try
        {
            // Menu-item waste carries the item and variant ids but no unit. Ingredient waste falls
            // back to an empty unit code when no unit is selected.
            WasteRequest request = menu
                ? new WasteRequest
                {
                    Source = WasteSource.MenuItem,
                    ItemId = (((Guid, Guid?))_menuItem.SelectedValue!).Item1,
                    VariantId = (((Guid, Guid?))_menuItem.SelectedValue!).Item2,
                    Quantity = _qty.Value,
                    ReasonCode = _reason.Get<string>(), Notes = _notes.Trimmed
                }
                : new WasteRequest
                {
                    Source = WasteSource.InventoryItem,
                    ItemId = _item.Get<Guid>(), Quantity = _qty.Value,
                    UnitCode = _unit.Get<string>() ?? "",
                    ReasonCode = _reason.Get<string>(), Notes = _notes.Trimmed
                };

            // If this throws, the message appears in Error and the dialog stays open for another
            // try.
            GalreVik.Domain.Inventory.WasteRecord r = await Ui.Services.GetRequiredService<IInventoryService>().RecordWasteAsync(request);
            Ui.Toast(Loc.Instance.F("Waste.Recorded", r.Number, Fmt.Money(r.EstimatedCost)), ToastKind.Success);
            Close(true);
        }
        catch (Exception ex) { Error = Ui.ErrorText(ex); }
    }
}
