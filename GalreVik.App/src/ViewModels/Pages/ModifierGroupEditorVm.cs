/*
 * Edits one modifier group together with all of its options in a single dialog, and saves
 * everything in one service call. The constructor copies the group's fields into bindable text and
 * flag properties and wraps each option in an OptionRowVm row. The add, remove and ingredient
 * commands change only the rows and their options. Save writes the edited values back onto the
 * private copy, rebuilds the option list from the rows, calls the menu service, and closes the
 * dialog with true only if that call succeeds.
 */
using System.Collections.ObjectModel;
using GalreVik.Application.Common;
using GalreVik.Application.Menu;
using GalreVik.App.Infrastructure;
using GalreVik.Domain.Common;
using GalreVik.Domain.Inventory;
using GalreVik.Domain.Menu;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>Create/edit a modifier group and every option of it (with its ingredient recipe), inline.</summary>
public sealed partial class ModifierGroupEditorVm : DialogVm
{
    private readonly ModifierGroup _group;
    private readonly IMenuService _menu = Ui.Services.GetRequiredService<IMenuService>();

    /// <summary>Width of the options dialog.</summary>
    public override double DialogWidth => 900;

    /// <summary>Group name (English).</summary>
    [ObservableProperty] private string _nameEn;

    /// <summary>Group name (Arabic).</summary>
    [ObservableProperty] private string _nameAr;

    /// <summary>Whether choosing from this group is required.</summary>
    [ObservableProperty] private bool _isRequired;

    /// <summary>Whether more than one option may be chosen.</summary>
    [ObservableProperty] private bool _allowMultiple;

    /// <summary>Whether quantities are allowed.</summary>
    [ObservableProperty] private bool _allowQuantity;

    /// <summary>Minimum selections.</summary>
    [ObservableProperty] private string _minSelections;

    /// <summary>Maximum selections (0 = unlimited).</summary>
    [ObservableProperty] private string _maxSelections;

    /// <summary>Whether the group is offered.</summary>
    [ObservableProperty] private bool _isActive;

    /// <summary>Sort order.</summary>
    [ObservableProperty] private string _displayOrder;

    /// <summary>The options of the group (editable rows).</summary>
    public ObservableCollection<OptionRowVm> Options { get; } = [];

    /// <summary>Prepares an editor over a copy of the group.</summary>
    public ModifierGroupEditorVm(ModifierGroup group)
    {
        // Working on a clone means the caller's group object stays untouched when the dialog is
        // cancelled or the save fails.
        _group = Json.Clone(group);
        Title = L.T(group.Options.Count == 0 ? "Mod.AddGroup" : "Mod.EditGroup");
        _nameEn = _group.NameEn;
        _nameAr = _group.NameAr;
        _isRequired = _group.IsRequired;
        _allowMultiple = _group.AllowMultiple;
        _allowQuantity = _group.AllowQuantity;
        // A zero count is shown as an empty box, and Save parses empty text back to 0, so 0
        // becomes "" and then 0 again.
        _maxSelections = _group.MaxSelections == 0 ? "" : _group.MaxSelections.ToString();
        _minSelections = _group.MinSelections == 0 ? "" : _group.MinSelections.ToString();
        _isActive = _group.IsActive;
        _displayOrder = _group.DisplayOrder.ToString();
        foreach (ModifierOption o in _group.Options) Options.Add(new OptionRowVm(o));
    }

    /// <summary>Adds a blank option row.</summary>
    [RelayCommand]
    private void AddOption() => Options.Add(new OptionRowVm(new ModifierOption()));

    /// <summary>Removes an option row.</summary>
    [RelayCommand]
    private void RemoveOption(OptionRowVm row) => Options.Remove(row);

    /// <summary>Edits the ingredient quantities of an option.</summary>
    [RelayCommand]
    private async Task Ingredients(OptionRowVm row)
    {
        // The dialog is titled with the English option name, or the Arabic name when the English
        // name is empty.
        var dlg = await IngredientsDialogVm.CreateAsync(row.NameEn.Length > 0 ? row.NameEn : row.NameAr,
            row.Option.Ingredients);
        var result = await Ui.ShowAsync<List<RecipeIngredient>>(dlg);
        // A null result means the ingredient dialog was dismissed, so the existing recipe and its
        // label stay as they were.
        if (result is null) return;
        // The recipe goes onto the row's option object, so it is only persisted when the whole
        // group is saved.
        row.Option.Ingredients = result;
        row.IngredientText = L.F("Mod.Ingredients", result.Count);
    }

    /// <summary>Validates and saves the group and its options.</summary>
    [RelayCommand]
    private async Task Save()
    {
        // Clearing the message first means an error from an earlier failed attempt doesn't stay on
        // screen after a retry.
        Error = null;
        try
        {
            _group.NameEn = NameEn.Trim();
            _group.NameAr = NameAr.Trim();
            _group.IsRequired = IsRequired;
            _group.AllowMultiple = AllowMultiple;
            _group.AllowQuantity = AllowQuantity;
            // Blank or non-numeric text falls back to 0: "3" gives 3, while "" or "abc" gives 0.
            _group.MinSelections = int.TryParse(MinSelections, out var min) ? min : 0;
            _group.MaxSelections = int.TryParse(MaxSelections, out var max) ? max : 0;
            _group.IsActive = IsActive;
            _group.DisplayOrder = int.TryParse(DisplayOrder, out var order) ? order : 0;
            // The option list is rebuilt from the rows in their current order, so rows removed in
            // the dialog are dropped from the saved group.
            _group.Options = [.. Options.Select(o => o.ToOption())];
            // The dialog closes only after the save returns; if it throws, the dialog stays open
            // and shows the error text.
            await _menu.SaveModifierGroupAsync(_group);
            Close(true);
        }
        catch (Exception ex) { Error = Ui.ErrorText(ex); }
    }
}
