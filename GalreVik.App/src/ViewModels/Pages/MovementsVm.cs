/*
 * Defines the grid columns for stock movement rows and two list pages built on them.
 * MovementColumns.Add fills any list page with the same movement columns. MovementsDialogVm wraps
 * a private page that is fixed to one inventory item and starts loading as soon as it is built.
 * WasteVm lists waste records for the date range in its filter and reloads whenever the filter
 * changes. It also reloads after a successful save from WasteDialogVm, a dialog that is only
 * offered to users holding the "waste.record" permission.
 */
using GalreVik.Application.Inventory;
using Microsoft.Extensions.DependencyInjection;
using GalreVik.App.Infrastructure;
using GalreVik.Application.Common;
using GalreVik.Domain.Common;
using GalreVik.Domain.Inventory;
using GalreVik.Domain.Settings;

namespace GalreVik.App.ViewModels.Pages;

internal static class MovementColumns
{
    public static void Add(ListPageBase page)
    {
        // Captured by the Type column's lambda, so the enum is translated each time a cell is
        // drawn, not once here.
        Loc L = Loc.Instance;
        page.Columns.Add(Col("Col.DateTime", m => Fmt.DateTime(m.CreatedAt), 140));
        page.Columns.Add(Col("Col.Item", m => m.ItemName));
        // The badge is "Ok" for zero or positive quantities and "Warn" for negative ones, so
        // outgoing movements stand out.
        page.Columns.Add(Col("Col.Type", m => L.Enum(m.Type), 150, CellAlign.Start, m => m.Quantity >= 0 ? "Ok" : "Warn"));
        // Only strictly positive quantities get an explicit "+"; zero gets no prefix.
        page.Columns.Add(Col("Col.Quantity", m => (m.Quantity > 0 ? "+" : "") + Fmt.Qty(m.Quantity), 100, CellAlign.End));
        page.Columns.Add(Col("Col.UnitCost", m => Fmt.Money(m.UnitCost), 100, CellAlign.End));
        page.Columns.Add(Col("Col.Balance", m => Fmt.Qty(m.BalanceAfter), 100, CellAlign.End));
        // Trim removes the joining space when one part is empty, e.g. an empty reference with
        // reason "Spoiled" shows "Spoiled".
        page.Columns.Add(Col("Col.Reference", m => (m.ReferenceNumber + " " + m.Reason).Trim(), 200));
        page.Columns.Add(Col("Col.User", m => m.UserName, 110));
    }

    /// <summary>
    /// A width of 0 makes the column a star column that takes the leftover space. Text and Badge
    /// cast each row to InventoryTransaction, so this helper only suits pages whose rows are that
    /// type.
    /// </summary>
    internal static ColumnDef Col(string header, Func<InventoryTransaction, string> text, double width = 0,
                                  CellAlign align = CellAlign.Start, Func<InventoryTransaction, string>? badge = null) =>
        new() { HeaderKey = header, Text = o => text((InventoryTransaction)o), Width = width, Star = width == 0,
                Align = align, Badge = badge is null ? null : o => badge((InventoryTransaction)o) };
}

/// <summary>Item-detail movements log — the page IS the dialog content.</summary>
public sealed class MovementsDialogVm : DialogVm
{
    public ListPageBase Page { get; }
    public override double DialogWidth => 1000;

    public MovementsDialogVm(InventoryItem item)
    {
        Title = L.F("Inv.HistoryOf", L.Name(item.NameEn, item.NameAr));
        Page = new ItemMovementsPage(item.Id);
        // Not awaited, so the dialog can open while rows are still being fetched.
        Page.LoadAsync();
    }

    private sealed class ItemMovementsPage : ListPageVm<InventoryTransaction>
    {
        private readonly Guid _itemId;
        public override string TitleKey => "Inv.Movements";
        public ItemMovementsPage(Guid itemId) { _itemId = itemId; MovementColumns.Add(this); }
        /// <summary>
        /// The service is resolved on each fetch, and the query filters by this item's id only.
        /// </summary>
        protected override async Task<IEnumerable<InventoryTransaction>> FetchAsync() =>
            await Ui.Services.GetRequiredService<IInventoryService>()
                .GetMovementsAsync(new MovementQuery { ItemId = _itemId });
    }
}

/// <summary>Waste records for a period — one row per event.</summary>
public sealed class WasteVm : ListPageVm<WasteRecord>
{
    private readonly IInventoryService _inventory;
    private readonly ISettingsService _settings;

    public DateRangeFilterVm Filter { get; }
    public override object? FilterContent => Filter;

    public WasteVm(IInventoryService inventory, ISettingsService settings,
                   GalreVik.Application.Security.IAuthorizationService authz)
    {
        _inventory = inventory;
        _settings = settings;
        // Passing LoadAsync as the callback means every change to the date range refetches the
        // list.
        Filter = new DateRangeFilterVm(() => LoadAsync(), 30);

        Columns.Add(Col("Col.Date", w => Fmt.Date(w.BusinessDate), 100));
        Columns.Add(Col("Col.Number", w => w.Number, 110, mono: true));
        Columns.Add(Col("Col.Item", w => w.ItemName, 0, true));
        Columns.Add(Col("Col.Quantity", w => Fmt.Qty(w.Quantity) + " " + w.UnitCode, 110, align: CellAlign.End));
        Columns.Add(Col("Col.Reason", w => Reason(w.ReasonCode), 150));
        Columns.Add(Col("Col.Employee", w => w.EmployeeName, 130));
        Columns.Add(Col("Col.Cost", w => Fmt.Money(w.EstimatedCost), 100, align: CellAlign.End));
        Columns.Add(Col("Common.Notes", w => w.Notes, 160));

        // Users without this permission never get the record action.
        if (authz.Has("waste.record"))
            Action("Inv.RecordWaste", "\uE710", async () =>
            {
                // Only an explicit true result, from a successful save, triggers a reload;
                // cancelling leaves the list as it is.
                if (await Ui.ShowAsync(await WasteDialogVm.CreateAsync(null)) is true) await LoadAsync();
            }, true);
    }

    private string Reason(string code)
    {
        // Reads the current settings on every call and does not filter on IsActive, so rows keep a
        // readable name after their reason is deactivated; a code with no match is shown as-is.
        LocalText? r = _settings.Current<PosSettings>().WasteReasons.FirstOrDefault(x => x.Code == code);
        return r is null ? code : L.Name(r.NameEn, r.NameAr);
    }

    public override string TitleKey => "Inv.Waste";
    protected override async Task<IEnumerable<WasteRecord>> FetchAsync() =>
        await _inventory.GetWasteAsync(Filter.FromDate, Filter.ToDate);
}
