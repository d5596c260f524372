/*
 * Links a menu item, and optionally one of its variants, to a list of ingredient lines, each
 * naming an inventory item with a quantity and a unit code.
 */
using GalreVik.Domain.Common;

namespace GalreVik.Domain.Inventory;

/// <summary>
/// The full set of ingredients that make up a menu item or a specific variant of it. When a recipe exists
/// for a sale, stock is deducted from the ingredients rather than from the menu item itself.
/// </summary>
public sealed class Recipe : Entity
{
    public Guid MenuItemId { get; set; }
    /// <summary>When set, the recipe applies only to this variant ("Large"); otherwise it is the item's default recipe.</summary>
    public Guid? VariantId { get; set; }
    public List<RecipeIngredient> Ingredients { get; set; } = new();
    public string? Notes { get; set; }
}

/// <summary>
/// A new Guid is generated for each line as it is constructed. The line is not an Entity, so it has
/// no created, updated or version fields.
/// </summary>
public sealed class RecipeIngredient
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid InventoryItemId { get; set; }
    public decimal Quantity { get; set; }
    /// <summary>
    /// This unit may differ from the inventory item's stock unit; UnitConverter.ToStockUnit can
    /// turn such a quantity into the item's own unit.
    /// </summary>
    public string UnitCode { get; set; } = "";
}
