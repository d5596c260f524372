/*
 * Edits one role in a dialog. The constructor loads the role's fields and one checkbox per
 * permission into bindable properties. ToggleGroup flips a whole group at once. Save checks the
 * discount, writes the fields and the checked permission keys back onto `_role`, and passes it to
 * IUserService. All edits go to the object returned by Json.Clone, never to the role passed in.
 */
using System.Collections.ObjectModel;
using GalreVik.App.Infrastructure;
using GalreVik.Application.Common;
using GalreVik.Application.Security;
using GalreVik.Domain.Security;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace GalreVik.App.ViewModels.Pages;

public sealed partial class RoleEditorDialogVm : DialogVm
{
    private readonly Role _role;

    /// <summary>Permission groups for the checkbox grid.</summary>
    public ObservableCollection<PermissionGroupVm> Groups { get; } = new();

    public RoleEditorDialogVm(Role role)
    {
        _role = Json.Clone(role);
        Title = L.T(role.Id == Guid.Empty ? "Roles.Add" : "Roles.Edit");

        _nameEn = _role.NameEn;
        _nameAr = _role.NameAr;
        _description = _role.Description ?? "";
        _maxDiscount = Fmt.Number(_role.MaxDiscountPercent);
        // A new role (empty Id) always starts active, while an existing role keeps its stored
        // flag.
        _isActive = role.Id == Guid.Empty || _role.IsActive;
        // The administrator role shows every permission as checked, and ToggleGroup does nothing
        // for it.
        IsAdministrator = _role.SystemKey == "administrator";

        foreach (var g in Permissions.Groups)
        {
            Groups.Add(new PermissionGroupVm(g.Key,
                g.Permissions.Select(p => new PermissionVm(p,
                    IsAdministrator || _role.Permissions.Contains(p)))));
        }
    }

    public bool IsAdministrator { get; }

    public override double DialogWidth => 980;

    [ObservableProperty] private string _nameEn;
    [ObservableProperty] private string _nameAr;
    [ObservableProperty] private string _description;
    [ObservableProperty] private string _maxDiscount;
    [ObservableProperty] private bool _isActive;

    [RelayCommand]
    private void ToggleGroup(PermissionGroupVm group)
    {
        if (IsAdministrator) return;
        // If every item is already checked the group is cleared, otherwise it is filled; for
        // example, with 2 of 3 checked, `all` is false and all three become checked.
        var all = group.Items.All(i => i.IsChecked);
        foreach (var item in group.Items)
            item.IsChecked = !all;
    }

    [RelayCommand]
    private async Task Save()
    {
        // The error is cleared first so a message from an earlier attempt does not stay on screen.
        // The discount must parse and lie between 0 and 100 inclusive, so "100" passes and "100.5"
        // is rejected.
        Error = null;
        if (!Fmt.TryParseDecimal(MaxDiscount, out var discount) || discount is < 0 or > 100)
        {
            Error = L.T("Roles.InvalidDiscount");
            return;
        }
        try
        {
            _role.NameEn = NameEn;
            _role.NameAr = NameAr;
            _role.Description = string.IsNullOrWhiteSpace(Description) ? null : Description.Trim();
            _role.MaxDiscountPercent = discount;
            _role.IsActive = IsActive;
            _role.Permissions = Groups.SelectMany(g => g.Items)
                .Where(i => i.IsChecked)
                .Select(i => i.Key)
                .ToList();

            // Close(true) runs only after the save succeeds. On an exception the dialog stays open
            // and shows the error, even though `_role` already holds the new values.
            await Ui.Services.GetRequiredService<IUserService>().SaveRoleAsync(_role);
            Close(true);
        }
        catch (Exception ex) { Error = Ui.ErrorText(ex); }
    }
}
