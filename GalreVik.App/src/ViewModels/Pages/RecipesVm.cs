/*
 * The recipes page: every menu item with its recipe count, the selected item's recipe targets (the
 * item's own recipe and one per active variant), and the selected target's ingredients costed at
 * current stock cost with the food cost share of its price. Editing opens the ingredients dialog
 * and saves the recipe whole; deleting asks first. Both reload the selected item afterwards.
 */
using System.Collections.ObjectModel;
using GalreVik.App.Infrastructure;
using GalreVik.Application.Inventory;
using GalreVik.Application.Menu;
using GalreVik.Domain.Inventory;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>Recipes and food cost of the menu items.</summary>
public sealed partial class RecipesVm : PageVm
{
    private readonly IMenuService _menu;
    private readonly IRecipeService _recipes;
    /// <summary>The recipes of the selected item, one per target at most.</summary>
    private List<Recipe> _itemRecipes = [];

    public RecipesVm(IMenuService menu, IRecipeService recipes)
    {
        _menu = menu;
        _recipes = recipes;
    }

    public override string TitleKey => "Nav.Recipes";

    public ObservableCollection<RecipeItemVm> Items { get; } = new();
    public ObservableCollection<RecipeTargetVm> Targets { get; } = new();
    /// <summary>The selected target's ingredient lines with their cost.</summary>
    public ObservableCollection<RecipeCostLine> Ingredients { get; } = new();

    [ObservableProperty] private RecipeItemVm? _selectedItem;
    [ObservableProperty] private RecipeTargetVm? _selectedTarget;
    [ObservableProperty] private string _costText = "";
    [ObservableProperty] private string _foodCostText = "";

    /// <summary>The recipe of the selected target, if it has one.</summary>
    private Recipe? Current => SelectedTarget is { } t ? _itemRecipes.FirstOrDefault(r => r.VariantId == t.VariantId) : null;

    public override async Task LoadAsync(object? parameter = null)
    {
        await RunAsync(async () =>
        {
            Items.Clear();
            foreach (var item in (await _menu.GetItemsAsync()).Where(i => i.IsActive))
                Items.Add(new RecipeItemVm(item, (await _recipes.GetRecipesAsync(item.Id)).Count));
        });
        SelectedItem = Items.FirstOrDefault(i => i.Item.Id == SelectedItem?.Item.Id) ?? Items.FirstOrDefault();
    }

    partial void OnSelectedItemChanged(RecipeItemVm? value) => _ = LoadItemAsync();

    partial void OnSelectedTargetChanged(RecipeTargetVm? value)
    {
        foreach (var t in Targets) t.IsSelected = ReferenceEquals(t, value);
        _ = CostAsync();
    }

    [RelayCommand]
    private void SelectTarget(RecipeTargetVm target) => SelectedTarget = target;

    /// <summary>Reads the selected item's recipes and lists its targets, keeping the selected one.</summary>
    private async Task LoadItemAsync()
    {
        var keep = SelectedTarget?.VariantId;
        Targets.Clear();
        if (SelectedItem is not { } row) { SelectedTarget = null; return; }
        // Not through RunAsync: these follow a selection and must not be skipped while another
        // load is busy.
        try
        {
            _itemRecipes = await _recipes.GetRecipesAsync(row.Item.Id);
            row.RecipeCount = _itemRecipes.Count;
            Targets.Add(new RecipeTargetVm(null, L.T("Common.Default"), row.Item.Price));
            foreach (var v in row.Item.Variants.Where(v => v.IsActive))
                Targets.Add(new RecipeTargetVm(v.Id, L.Name(v.NameEn, v.NameAr), v.Price));
        }
        catch (Exception ex) { await Ui.ShowErrorAsync(ex); }
        SelectedTarget = Targets.FirstOrDefault(t => t.VariantId == keep) ?? Targets.FirstOrDefault();
    }

    /// <summary>Costs the selected target's ingredients; a target without a recipe costs nothing.</summary>
    private async Task CostAsync()
    {
        Ingredients.Clear();
        CostText = FoodCostText = "";
        if (SelectedTarget is not { } target) return;
        try
        {
            var costing = await _recipes.CostAsync(Current?.Ingredients ?? []);
            foreach (var line in costing.Lines) Ingredients.Add(line);
            CostText = Fmt.Money(costing.Cost);
            FoodCostText = target.Price > 0 ? Fmt.Percent(decimal.Round(costing.Cost / target.Price * 100m, 2)) : "";
        }
        catch (Exception ex) { await Ui.ShowErrorAsync(ex); }
    }

    [RelayCommand]
    private async Task EditIngredients()
    {
        if (SelectedItem is not { } row || SelectedTarget is not { } target) return;
        var recipe = Current ?? new Recipe { MenuItemId = row.Item.Id, VariantId = target.VariantId };
        var dialog = await IngredientsDialogVm.CreateAsync($"{row.Name} · {target.Name}", recipe.Ingredients);
        var result = await Ui.ShowAsync<List<RecipeIngredient>>(dialog);
        // A dismissed dialog leaves the recipe as it was.
        if (result is null) return;
        recipe.Ingredients = result;
        if (await RunAsync(() => _recipes.SaveRecipeAsync(recipe), "Common.Saved")) await LoadItemAsync();
    }

    [RelayCommand]
    private async Task DeleteRecipe()
    {
        if (Current is not { } recipe) return;
        if (!await Ui.ConfirmAsync(L.T("Common.Delete"), $"{SelectedItem?.Name} · {SelectedTarget?.Name}", danger: true)) return;
        if (await RunAsync(() => _recipes.DeleteRecipeAsync(recipe.Id))) await LoadItemAsync();
    }
}
