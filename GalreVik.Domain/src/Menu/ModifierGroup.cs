/*
 * Defines a group of modifier options (add-ons, cooking level) with its selection rules, and the
 * options with their price, quantity cap and the stock each one uses.
 */
using GalreVik.Domain.Common;
using GalreVik.Domain.Inventory;

namespace GalreVik.Domain.Menu;

public sealed class ModifierGroup : Entity, IActivatable, IBilingualName
{
    public string NameEn { get; set; } = "";
    public string NameAr { get; set; } = "";
    public bool AllowMultiple { get; set; }
    /// <summary>An option may be chosen more than once, up to its MaxQuantity.</summary>
    public bool AllowQuantity { get; set; }
    public bool IsRequired { get; set; }
    public int MinSelections { get; set; }
    /// <summary>0 means no maximum.</summary>
    public int MaxSelections { get; set; }
    public int DisplayOrder { get; set; }
    public List<ModifierOption> Options { get; set; } = [];
    public bool IsActive { get; set; } = true;
}

public sealed class ModifierOption : IBilingualName
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string NameEn { get; set; } = "";
    public string NameAr { get; set; } = "";
    public decimal Price { get; set; }
    /// <summary>0 or less counts as 1.</summary>
    public int MaxQuantity { get; set; }
    public bool IsDefault { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>The stock one unit of the option uses.</summary>
    public List<RecipeIngredient> Ingredients { get; set; } = [];
}
