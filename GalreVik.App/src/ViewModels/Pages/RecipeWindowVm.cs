/*
 * Wraps menu entries for recipe building. RecipeItemVm pairs a MenuItem with its recipe count and
 * works out its status from that count. RecipeTargetVm is one selectable target with an optional
 * variant id and a price.
 */
using GalreVik.App.Infrastructure;
using GalreVik.Application.Security;
using GalreVik.Domain.Menu;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace GalreVik.App.ViewModels.Pages;

public sealed partial class RecipeItemVm : ObservableObject
{
    [ObservablePropertyAttribute] private int _recipeCount;

    public RecipeItemVm(MenuItem item, int recipeCount)
    {
        Item = item;
        _recipeCount = recipeCount;
    }

    public MenuItem Item { get; }
    public string Name => Loc.Instance.Name(Item.NameEn, Item.NameAr);
    public string Price => Fmt.Money(Item.Price);
    /// <summary>
    /// Any count above zero means the item has a recipe, and zero or less gives the Warn status.
    /// </summary>
    public string Status => RecipeCount > 0 ? Loc.Instance.T("Recipe.HasRecipe") : Loc.Instance.T("Recipe.NoRecipe");
    public string StatusKind => RecipeCount > 0 ? "Ok" : "Warn";
}

public sealed partial class RecipeTargetVm : ObservableObject
{
    public RecipeTargetVm(Guid? variantId, string name, decimal price) { VariantId = variantId; Name = name; Price = price; }
    public Guid? VariantId { get; }
    public string Name { get; }
    public decimal Price { get; }
    [ObservablePropertyAttribute] private bool _isSelected;
}
