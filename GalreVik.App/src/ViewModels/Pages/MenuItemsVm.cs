/*
 * Builds the menu items grid. The constructor defines each column as a projection over MenuItem,
 * and it registers the add, QR-menu, edit and stock-toggle actions only when the user has
 * menu.manage. FetchAsync loads categories before items and caches their names, which the category
 * column reads when rendering. LoadAsync with a Guid selects that item after loading and opens its
 * editor. EditAsync reloads the list only when the editor dialog returns true.
 */
using GalreVik.App.Infrastructure;
using GalreVik.Application.Menu;
using GalreVik.Application.Security;
using GalreVik.Domain.Menu;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>Menu Items list: read-only for everyone, plus Add / Edit / Quick-stock for managers.
/// The price column lists the prices of active variants.</summary>
public sealed class MenuItemsVm : ListPageVm<MenuItem>
{
    private readonly IMenuService _menu;
    private readonly IAuthorizationService _authz;
    /// <summary>
    /// Replaced on every fetch; an item whose CategoryId is not in it shows an empty category.
    /// </summary>
    private Dictionary<Guid, string> _categories = new();

    public MenuItemsVm(IMenuService menu, IAuthorizationService authz)
    {
        _menu = menu;
        _authz = authz;

        Columns.Add(Col("Col.Name", i => L.Name(i.NameEn, i.NameAr), 0, star: true));
        Columns.Add(Col("Col.Category", i => _categories.GetValueOrDefault(i.CategoryId, ""), 150));
        Columns.Add(Col("Col.Sku", i => i.Sku, 100, mono: true));
        Columns.Add(Col("Col.Barcode", i => i.Barcode, 130, mono: true));
        // Example: variants priced 5 (active), 7 (inactive) and 9 (active) show "5 / 9". If every
        // variant is inactive the cell is empty. The item's own Price is used only when it has no
        // variants.
        Columns.Add(Col("Col.Price", i => i.Variants.Count > 0
            ? string.Join(" / ", i.Variants.Where(v => v.IsActive).Select(v => Fmt.Money(v.Price)))
            : Fmt.Money(i.Price), 150, align: CellAlign.End));
        // Inactive takes precedence over out-of-stock, so an inactive out-of-stock item shows
        // Inactive with the Muted tone.
        Columns.Add(Col("Col.Status", i => !i.IsActive ? L.T("Common.Inactive") : i.IsOutOfStock ? L.T("Menu.OutOfStock") : L.T("Common.Active"),
            110, badge: i => !i.IsActive ? "Muted" : i.IsOutOfStock ? "Bad" : "Ok"));

        if (authz.Has("menu.manage"))
        {
            Action("Menu.AddItem", "\uE710", () => EditAsync(new MenuItem()), true);
            // Jump straight to the QR-menu flow from the Items page.
            Action("Qr.Title", "\uED14", () => Ui.ShowAsync(new QrMenuDialogVm()));
            SelectionAction("Common.Edit", "\uE70F", EditAsync);
            SelectionAction("Menu.ToggleStock", "\uE7BA", async i =>
            {
                // Sends the negation of the row's current flag, and reloads only when RunAsync
                // returns true.
                if (await RunAsync(() => _menu.SetOutOfStockAsync(i.Id, !i.IsOutOfStock))) await LoadAsync();
            });
        }
    }

    public override string TitleKey => "Menu.Items";

    protected override async Task<IEnumerable<MenuItem>> FetchAsync()
    {
        // Categories resolved alongside: the grid shows the name.
        var cats = await _menu.GetCategoriesAsync();
        // ToDictionary throws if two categories share an Id.
        _categories = cats.ToDictionary(c => c.Id, c => L.Name(c.NameEn, c.NameAr));
        return await _menu.GetItemsAsync();
    }

    protected override bool IsMuted(MenuItem item) => !item.IsActive;

    public override async Task LoadAsync(object? parameter = null)
    {
        // Must finish first so AllItems and Rows hold the freshly loaded items before the Guid
        // lookup.
        await base.LoadAsync(parameter);
        // Opened from a stock alert: select the item and open its editor.
        if (parameter is Guid id && AllItems.FirstOrDefault(i => i.Id == id) is { } item)
        {
            // Matched by reference, since the row wraps the same instance found in AllItems.
            SelectedRow = Rows.FirstOrDefault(r => ReferenceEquals(r.Item, item));
            await EditAsync(item);
        }
    }

    protected override async Task EditAsync(MenuItem item)
    {
        // Rechecked here because LoadAsync with a Guid calls EditAsync without the constructor's
        // permission check.
        if (!_authz.Has("menu.manage")) return;
        var vm = await MenuItemEditorVm.CreateAsync(item);
        if (await Ui.ShowAsync(vm) is true) await LoadAsync();
    }
}
