/*
 * Lists kitchen stations with their names, printer, sort order and status, and lets users with
 * menu.manage add or edit a station through a generic form dialog. FetchAsync loads the printers
 * into a map before it returns the stations, and the printer column reads from that map. EditAsync
 * builds the form fields, and its save callback applies the field values to a clone of the station
 * before calling the menu service. The list is reloaded only when the dialog reports success.
 */
using GalreVik.App.Infrastructure;
using GalreVik.Application.Common;
using GalreVik.Application.Menu;
using GalreVik.Application.Printing;
using GalreVik.Application.Security;
using GalreVik.Domain.Devices;
using GalreVik.Domain.Menu;
using Microsoft.Extensions.DependencyInjection;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>Kitchen stations — where each item is sent.</summary>
public sealed class StationsVm : ListPageVm<KitchenStation>
{
    private readonly IMenuService _menu;
    private readonly IAuthorizationService _authz;
    /// <summary>
    /// Maps printer id to printer name. It is replaced on every fetch and read by the printer
    /// column.
    /// </summary>
    private Dictionary<Guid, string> _printers = [];

    /// <summary>Prepares kitchen stations.</summary>
    public StationsVm(IMenuService menu, IAuthorizationService authz)
    {
        _menu = menu;
        _authz = authz;
        Columns.Add(Col("Common.NameEn", s => s.NameEn, 0));
        Columns.Add(Col("Common.NameAr", s => s.NameAr, 0));
        // A station without a printer shows the screen-only label; a printer id that is missing
        // from the map gives a null cell.
        Columns.Add(Col("Menu.Printer", s => s.PrinterId is { } p ? _printers.GetValueOrDefault(p) : L.T("Kitchen.ScreenOnly"), 220));
        Columns.Add(Col("Common.DisplayOrder", s => s.DisplayOrder.ToString(), 90, align: CellAlign.Center));
        Columns.Add(Col("Col.Status", s => L.T(s.IsActive ? "Common.Active" : "Common.Inactive"), 100, badge: s => s.IsActive ? "Ok" : "Muted"));
        if (authz.Has("menu.manage"))
        {
            // A new station is placed after the loaded ones: with 4 stations, it gets order 5.
            Action("Menu.AddStation", "\uE710", () => EditAsync(new KitchenStation { DisplayOrder = AllItems.Count + 1 }), primary: true);
            SelectionAction("Common.Edit", "\uE70F", EditAsync);
        }
    }

    /// <summary>Title for the page header.</summary>
    public override string TitleKey => "Menu.Stations";

    /// <summary>Fetches printers and stations.</summary>
    protected override async Task<IEnumerable<KitchenStation>> FetchAsync()
    {
        // The printers are fetched before the stations so that the printer column can find names
        // when the rows are shown.
        var printers = await Ui.Services.GetRequiredService<IHardwareConfigService>().GetPrintersAsync();
        _printers = printers.ToDictionary(p => p.Id, p => p.Name);
        return await _menu.GetStationsAsync();
    }

    /// <summary>Opens a station editor.</summary>
    protected override async Task EditAsync(KitchenStation s)
    {
        if (!_authz.Has("menu.manage")) return;
        var printers = await Choices.PrintersAsync(Ui.Services.GetRequiredService<IHardwareConfigService>(), includeNone: true);
        // The first choice is replaced with a null-valued screen-only entry, so choosing it saves
        // PrinterId as null.
        printers[0] = new Option(null, L.T("Kitchen.ScreenOnly"));
        var f = new FormVm();
        var en = f.Add(new TextFieldVm { Label = L.T("Common.NameEn"), Value = s.NameEn, LeftToRight = true });
        var ar = f.Add(new TextFieldVm { Label = L.T("Common.NameAr"), Value = s.NameAr });
        var printer = f.Add(new ChoiceFieldVm { Label = L.T("Menu.Printer") }).With(printers, s.PrinterId);
        // Decimals 0 and Max 999 limit the order to a whole number, which the cast at save time
        // relies on.
        var order = f.Add(new NumberFieldVm { Label = L.T("Common.DisplayOrder"), Decimals = 0, Max = 999, Text = s.DisplayOrder.ToString() });
        var active = f.Add(new BoolFieldVm { Label = L.T("Common.Active"), Value = s.IsActive });
        var result = await Ui.ShowAsync(new FormDialogVm(L.T("Menu.Station"), f, () =>
        {
            // The callback works on a clone, so the station shown in the list is not changed
            // unless the save is followed by a reload.
            var station = Json.Clone(s);
            station.NameEn = en.Value.Trim();
            station.NameAr = ar.Value.Trim();
            station.PrinterId = printer.Get<Guid?>();
            station.DisplayOrder = (int)order.Value;
            station.IsActive = active.Value;
            return _menu.SaveStationAsync(station);
        }, 560));
        if (result is true) await LoadAsync();
    }
}
