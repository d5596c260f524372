/*
 * Lists menu categories in a grid and, for users holding "menu.manage", adds toolbar actions that
 * open a form dialog to add or edit one. FetchAsync loads the stations into a lookup that the
 * Station column reads, then returns the categories. EditAsync reads the stations and printers,
 * builds the form from the category's current values, and saves a cloned category through the menu
 * service, reloading the list only after a successful save.
 */
using GalreVik.App.Infrastructure;
using GalreVik.Application.Common;
using GalreVik.Application.Menu;
using GalreVik.Application.Printing;
using GalreVik.Application.Security;
using GalreVik.Domain.Menu;
using Microsoft.Extensions.DependencyInjection;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>Product categories and their kitchen stations.</summary>
public sealed class CategoriesVm : ListPageVm<MenuCategory>
{
    private readonly IMenuService _menu;
    private readonly IAuthorizationService _authz;
    /// <summary>
    /// Maps station id to its localised name for the Station column. It is rebuilt on every fetch
    /// and stays empty until the first load.
    /// </summary>
    private Dictionary<Guid, string> _stations = [];

    public CategoriesVm(IMenuService menu, IAuthorizationService authz)
    {
        _menu = menu;
        _authz = authz;
        Columns.Add(Col("Common.NameEn", c => c.NameEn));
        Columns.Add(Col("Common.NameAr", c => c.NameAr));
        // A missing station id, or one absent from the map, leaves the cell blank.
        Columns.Add(Col("Menu.Station", c => c.KitchenStationId is { } sid ? _stations.GetValueOrDefault(sid) : "", 160, false));
        Columns.Add(Col("Common.DisplayOrder", c => c.DisplayOrder.ToString(), 90, false, CellAlign.Center));
        Columns.Add(Col("Col.Status", c => L.T(c.IsActive ? "Common.Active" : "Common.Inactive"), 100, false, CellAlign.Start,
            c => c.IsActive ? "Ok" : "Muted"));

        if (authz.Has("menu.manage"))
        {
            // A new category is placed after the loaded items, e.g. 12 loaded gives order 13.
            Action("Menu.AddCategory", "\uE710", () => EditAsync(new MenuCategory { DisplayOrder = AllItems.Count + 1 }), true);
            SelectionAction("Common.Edit", "\uE70F", EditAsync, false);
        }
    }

    public override string TitleKey => "Menu.Categories";

    protected override async Task<IEnumerable<MenuCategory>> FetchAsync()
    {
        var stations = await _menu.GetStationsAsync();
        // Stations load before the categories so that the lookup is filled when rows render.
        // ToDictionary throws if two stations share an id.
        _stations = stations.ToDictionary(s => s.Id, s => L.Name(s.NameEn, s.NameAr));
        return await _menu.GetCategoriesAsync();
    }

    protected override bool IsMuted(MenuCategory item) => !item.IsActive;

    protected override async Task EditAsync(MenuCategory c)
    {
        const int maxSort = 9_999;

        // The permission is checked here as well as before the actions are added.
        if (!_authz.Has("menu.manage"))
        {
            return;
        }

        var stations = await _menu.GetStationsAsync();
        var printers = await Choices.PrintersAsync(
            Ui.Services.GetRequiredService<IHardwareConfigService>(), true);

        var form = new FormVm();
        var nameEn = form.Add(new TextFieldVm { Label = L.T("Common.NameEn"), Value = c.NameEn, LeftToRight = true });
        var nameAr = form.Add(new TextFieldVm { Label = L.T("Common.NameAr"), Value = c.NameAr });
        // A leading null option means default. Only active stations are offered, and the current
        // station id is preselected.
        var station = form.Add(new ChoiceFieldVm { Label = L.T("Menu.Station") }).With(
            new[] { new Option(null, L.T("Common.Default")) }
                .Concat(Choices.Bilingual(stations.Where(s => s.IsActive), s => s.Id)), c.KitchenStationId);
        var printer = form.Add(new ChoiceFieldVm { Label = L.T("Menu.Printer") }).With(printers, c.PrinterId);
        var order = form.Add(new NumberFieldVm { Label = L.T("Common.DisplayOrder"), Decimals = 0, Max = maxSort, Text = c.DisplayOrder.ToString() });
        var color = form.Add(new TextFieldVm { Label = L.T("Common.Color"), Hint = "#E0752D", Value = c.Color ?? "", LeftToRight = true });
        var active = form.Add(new BoolFieldVm { Label = L.T("Common.Active"), Value = c.IsActive });

        // Both names empty selects the add title, otherwise the edit title.
        var saved = await Ui.ShowAsync(new FormDialogVm(L.T(c.NameEn.Length + c.NameAr.Length == 0 ? "Menu.AddCategory" : "Menu.EditCategory"), form, async () =>
        {
            var cat = Json.Clone(c);
            cat.NameEn = nameEn.Value.Trim();
            cat.NameAr = nameAr.Value.Trim();
            cat.KitchenStationId = station.Get<Guid?>();
            cat.PrinterId = printer.Get<Guid?>();
            // The field allows no decimals and at most 9,999, so the cast keeps a whole number.
            cat.DisplayOrder = (int)order.Value;
            cat.Color = color.Trimmed;
            cat.IsActive = active.Value;
            await _menu.SaveCategoryAsync(cat);
        }, 640, "Common.Save"));
        // A cancelled dialog or a non-true result skips the reload.
        if (saved is true)
        {
            await LoadAsync();
        }
    }
}
