/*
 * Builds the Menu page as a tab host whose four catalogue view-models are created through the
 * service provider, and supplies shared option lists for pickers: printer choices and localized
 * bilingual names.
 */
using GalreVik.App.Infrastructure;
using GalreVik.Application.Printing;
using GalreVik.Domain.Common;
using Microsoft.Extensions.DependencyInjection;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>
/// Página "Menú": los 4 catálogos agrupados en un solo módulo con acceso directo
/// desde el sidebar y pestañas internas.
/// </summary>
public sealed class MenuPageVm : TabsPageVm
{
    public MenuPageVm(IServiceProvider services)
    {
        // ActivatorUtilities resolves each tab's constructor dependencies from services; the order
        // of the Add calls is the tab order.
        Tabs.Add(ActivatorUtilities.CreateInstance<MenuItemsVm>(services));
        Tabs.Add(ActivatorUtilities.CreateInstance<CategoriesVm>(services));
        Tabs.Add(ActivatorUtilities.CreateInstance<ModifierGroupsVm>(services));
        Tabs.Add(ActivatorUtilities.CreateInstance<StationsVm>(services));
    }

    public override string TitleKey => "Nav.Menu";
}

/// <summary>Opciones compartidas (impresora sugerida / estación).</summary>
internal static class Choices
{
    /// <summary>
    /// With includeNone, the first option has a null id and the localized default label; only
    /// active printers follow, each labelled with its name and localized role.
    /// </summary>
    public static async Task<List<Option>> PrintersAsync(IHardwareConfigService hw, bool includeNone = true)
    {
        var list = new List<Option>();
        if (includeNone) list.Add(new Option(null, Loc.Instance.T("Common.Default")));
        list.AddRange((await hw.GetPrintersAsync(default)).Where(p => p.IsActive)
            .Select(p => new Option(p.Id, $"{p.Name} ({Loc.Instance.Enum(p.Role)})")));
        return list;
    }

    /// <summary>
    /// Each option takes its id from the given selector and its label from Loc.Name, which receives
    /// both the English and the Arabic name.
    /// </summary>
    public static IEnumerable<Option> Bilingual<T>(IEnumerable<T> items, Func<T, Guid> id) where T : IBilingualName
        => items.Select(i => new Option(id(i), Loc.Instance.Name(i.NameEn, i.NameAr)));
}
