/*
 * View models for two dialogs, one for editing a recipe's ingredient rows and one for exporting a
 * QR menu. IngredientsDialogVm loads the inventory items once in CreateAsync and gives that same
 * list to every row. Each row matches its chosen item to the units it allows, and Ok turns the
 * rows back into RecipeIngredient values. Ok closes the dialog with that list only when every
 * quantity is positive. QrMenuDialogVm saves the edited menu URL to settings, asks for a folder
 * and exports the menu there. It then opens the exported folder and pages through the shell.
 */
using System.Collections.ObjectModel;
using System.Windows;
using GalreVik.Application.Inventory;
using GalreVik.App.Infrastructure;
using GalreVik.Domain.Inventory;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace GalreVik.App.ViewModels.Pages;

public sealed partial class IngredientRowVm : ObservableObject
{
    public IngredientRowVm(IReadOnlyList<InventoryItem> items, RecipeIngredient ingredient)
    {
        Items = items;
        // Item stays null when the ingredient's item id is not in the list; such a row offers no
        // units and ToIngredient drops it.
        _item = items.FirstOrDefault(i => i.Id == ingredient.InventoryItemId);
        // A zero quantity shows as blank, so a fresh row starts with an empty box instead of "0".
        _quantity = ingredient.Quantity == 0 ? "" : Fmt.Number(ingredient.Quantity);
        // These assign backing fields, so OnItemChanged does not run and the stored unit is kept
        // even if the unit list would not contain it.
        _unit = ingredient.UnitCode;
        Id = ingredient.Id;
    }

    public Guid Id { get; }
    public IReadOnlyList<InventoryItem> Items { get; }
    public ObservableCollection<string> Units { get; } = new();

    public void RefreshUnits()
    {
        Units.Clear();
        if (Item is null) return;
        var u = Item.UnitCode.ToUpperInvariant();
        // Weight and volume items get both units of their pair, then their pack units; for example
        // an item in "kg" offers G, KG and then each pack unit, with repeats removed.
        string[] bases = u switch { "KG" or "G" => ["G", "KG"], "L" or "ML" => ["ML", "L"], _ => [u] };
        foreach (var c in bases.Concat(Item.PackUnits.Select(p => p.UnitCode)).Distinct())
            Units.Add(c);
    }

    /// <summary>
    /// A row without an item gives null and Ok skips it; text that does not parse becomes 0, which
    /// Ok then rejects.
    /// </summary>
    public RecipeIngredient? ToIngredient()
        => Item is null ? null
            : new RecipeIngredient
            {
                Id = Id,
                InventoryItemId = Item.Id,
                Quantity = Fmt.TryParseDecimal(Quantity, out var q) ? q : 0,
                UnitCode = Unit
            };

    [ObservableProperty] private InventoryItem? _item;
    [ObservableProperty] private string _quantity = "";
    [ObservableProperty] private string _unit = "";
    [ObservableProperty] private string _cost = "";

    partial void OnItemChanged(InventoryItem? value)
    {
        RefreshUnits();
        // The current unit is kept unless it is empty or not offered for the new item, in which
        // case the item's own unit code replaces it.
        if (value is not null && string.IsNullOrEmpty(Unit) || (value is not null && !Units.Contains(Unit)))
            Unit = value?.UnitCode ?? Unit;
    }
}

public sealed partial class IngredientsDialogVm : DialogVm
{
    public ObservableCollection<IngredientRowVm> Rows { get; } = new();
    private IReadOnlyList<InventoryItem> _items = Array.Empty<InventoryItem>();

    /// <summary>Builds the dialog with one row per existing ingredient.</summary>
    public static async Task<IngredientsDialogVm> CreateAsync(string title, IEnumerable<RecipeIngredient> ingredients)
    {
        var vm = new IngredientsDialogVm { Title = Loc.Instance.F("Recipe.IngredientsOf", title) };
        // Loaded once and shared by all rows, including rows added later with Add.
        vm._items = (await Ui.Services.GetRequiredService<IInventoryService>().GetItemsAsync()).ToList();
        foreach (var x in ingredients)
        {
            var row = new IngredientRowVm(vm._items, x);
            // Needed because the row constructor skips OnItemChanged, so its unit list would
            // otherwise stay empty.
            row.RefreshUnits();
            vm.Rows.Add(row);
        }
        return vm;
    }

    public override double DialogWidth => 720;

    [RelayCommand] private void Add() => Rows.Add(new IngredientRowVm(_items, new RecipeIngredient()));
    [RelayCommand] private void Remove(IngredientRowVm row) => Rows.Remove(row);

    [RelayCommand]
    private void Ok()
    {
        var list = Rows.Select(r => r.ToIngredient()).OfType<RecipeIngredient>().ToList();
        // Sets Error and returns, so the dialog stays open.
        if (list.Any(i => i.Quantity <= 0)) { Error = L.T("Err.Value.Positive"); return; }
        Close(list);
    }
}

public sealed partial class QrMenuDialogVm : DialogVm
{
    [ObservableProperty] private string _url;
    [ObservableProperty] private GalreVik.Application.Menu.QrMenuExport? _result;

    private readonly GalreVik.Application.Common.ISettingsService _settings =
        Ui.Services.GetRequiredService<GalreVik.Application.Common.ISettingsService>();

    public QrMenuDialogVm()
    {
        Title = L.T("Qr.Title");
        _url = _settings.Current<GalreVik.Domain.Settings.QrMenuSettings>().MenuUrl ?? "";
    }

    public override double DialogWidth => 620;
    public bool HasResult => Result is not null;
    public string ResultText => Result is null ? "" : L.F("Qr.Done", Result.Items, Result.Tables);

    [RelayCommand]
    private async Task Generate()
    {
        Error = null;
        try
        {
            // The URL is saved before the folder prompt, so it persists even if the user then
            // cancels.
            var copy = _settings.Copy<GalreVik.Domain.Settings.QrMenuSettings>();
            copy.MenuUrl = Url.Trim();
            await _settings.SaveCheckedAsync(copy);

            var dlg = new Microsoft.Win32.OpenFolderDialog { Title = L.T("Qr.ChooseFolder") };
            if (dlg.ShowDialog() != true) return;

            // The finally block resets IsBusy on every path, including cancel and failure.
            IsBusy = true;
            Result = await Ui.Services.GetRequiredService<GalreVik.Application.Menu.IQrMenuService>()
                .ExportAsync(dlg.FolderName);
        }
        catch (Exception ex) { Error = Ui.ErrorText(ex); }
        finally { IsBusy = false; }
    }

    [RelayCommand] private void OpenFolder() => Open(Result?.Folder);
    [RelayCommand] private void PreviewMenu() => Open(Result?.MenuPage);
    [RelayCommand] private void PrintCards() => Open(Result?.CardsPage);

    private static void Open(string? path)
    {
        // Before any export Result is null, so these commands do nothing.
        if (path is null) return;
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) { Ui.Toast(Ui.ErrorText(ex), ToastKind.Warning); }
    }

    /// <summary>
    /// HasResult and ResultText are computed from Result, so their change must be raised here.
    /// </summary>
    partial void OnResultChanged(GalreVik.Application.Menu.QrMenuExport? value)
    {
        OnPropertyChanged(nameof(HasResult));
        OnPropertyChanged(nameof(ResultText));
    }
}
