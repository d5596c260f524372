/*
 * Holds the results of costing: one recipe portion's total with its per-ingredient lines, and a
 * row setting a menu item variant's price against its cost. The row's margin and both percentages
 * are computed on every read from Price and Cost, so they always match those values.
 */
using GalreVik.Domain.Inventory;
using GalreVik.Domain.Menu;

namespace GalreVik.Application.Inventory;

/// <summary>One ingredient's contribution to a recipe's cost: how much stock it consumes and at what cost.</summary>
public sealed record RecipeCostLine(RecipeIngredient Ingredient, InventoryItem Item, decimal StockQuantity, decimal Cost);

/// <summary>
/// The cost of one portion of a recipe, with a per-ingredient breakdown kept alongside
/// the total so a screen can show what makes it up.
/// </summary>
public sealed record RecipeCosting(decimal Cost, IReadOnlyList<RecipeCostLine> Lines);

/// <summary>
/// One menu item variant costed against what it sells for: its cost, its food cost percentage (what
/// share of the price went to ingredients) and what is left over. A variant with no price has nothing
/// to measure against, so <see cref="FoodCostPercent"/> and <see cref="MarginPercent"/> are zero rather
/// than dividing by nothing.
/// </summary>
public sealed record FoodCostRow(MenuItem Item, ItemVariant Variant, decimal Price, decimal Cost, bool HasRecipe)
{
    /// <summary>
    /// Unrounded and negative when cost exceeds price, and MarginPercent builds on it: price 12.00
    /// and cost 4.50 give margin 7.50, food cost 37.50 and margin 62.50 percent.
    /// </summary>
    public decimal Margin => Price - Cost;

    /// <summary>The food cost percentage: <c>cost ÷ price × 100</c>, rounded, or zero with no price.</summary>
    public decimal FoodCostPercent => Price > 0 ? decimal.Round(Cost / Price * 100m, 2) : 0;

    /// <summary>The margin percentage: <c>margin ÷ price × 100</c>, rounded, or zero with no price.</summary>
    public decimal MarginPercent => Price > 0 ? decimal.Round(Margin / Price * 100m, 2) : 0;
}
