/*
 * Lists modifier groups with a summary of each group's rules and active options, and opens
 * ModifierGroupEditorVm for adding or editing one. The add and edit actions are registered only
 * for users with the menu.manage permission, and EditAsync checks that permission again. After the
 * editor reports a successful save, the list is reloaded from the menu service.
 */
using GalreVik.App.Infrastructure;
using GalreVik.Application.Menu;
using GalreVik.Application.Security;
using GalreVik.Domain.Menu;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>Modifier groups and their rules.</summary>
public sealed class ModifierGroupsVm : ListPageVm<ModifierGroup>
{
    private readonly IMenuService _menu;
    private readonly IAuthorizationService _authz;

    /// <summary>Prepares modifier groups.</summary>
    public ModifierGroupsVm(IMenuService menu, IAuthorizationService authz)
    {
        _menu = menu;
        _authz = authz;
        Columns.Add(Col("Col.Name", g => L.Name(g.NameEn, g.NameAr), 0));
        // Builds the rules from up to three localized parts joined by " · ", for example required,
        // multiple and a maximum of 3. The "up to" part is null, and is then filtered out, unless
        // the maximum is above 0 and multiple choices are allowed.
        Columns.Add(Col("Mod.Rules", g => string.Join(" · ", new[]
        {
            L.T(g.IsRequired ? "Mod.Required" : "Mod.Optional"),
            L.T(g.AllowMultiple ? "Mod.Multiple" : "Mod.ChooseOne"),
            g.MaxSelections > 0 && g.AllowMultiple ? L.F("Mod.UpTo", g.MaxSelections) : null,
        }.Where(x => x is not null)), 260));
        // Only active options are listed, and a price is added in brackets only when it is above
        // 0.
        Columns.Add(Col("Mod.Options", g => string.Join("، ", g.Options.Where(o => o.IsActive)
            .Select(o => L.Name(o.NameEn, o.NameAr) + (o.Price > 0 ? " (+" + Fmt.Money(o.Price) + ")" : ""))), 0));
        Columns.Add(Col("Col.Status", g => L.T(g.IsActive ? "Common.Active" : "Common.Inactive"), 100, badge: g => g.IsActive ? "Ok" : "Muted"));
        if (authz.Has("menu.manage"))
        {
            // A new group starts with one blank option row for the user to fill in.
            Action("Mod.AddGroup", "\uE710", () => EditAsync(new ModifierGroup { Options = [new ModifierOption()] }), primary: true);
            SelectionAction("Common.Edit", "\uE70F", EditAsync);
        }
    }

    /// <summary>Title for the page header.</summary>
    public override string TitleKey => "Menu.Modifiers";

    /// <summary>Fetches the groups.</summary>
    protected override async Task<IEnumerable<ModifierGroup>> FetchAsync() => await _menu.GetModifierGroupsAsync();

    /// <summary>Whether an item is dimmed.</summary>
    protected override bool IsMuted(ModifierGroup item) => !item.IsActive;

    /// <summary>Opens the group editor.</summary>
    protected override async Task EditAsync(ModifierGroup item)
    {
        if (!_authz.Has("menu.manage")) return;
        // Only a true result (a completed save) reloads the list.
        if (await Ui.ShowAsync(new ModifierGroupEditorVm(item)) is true) await LoadAsync();
    }
}
