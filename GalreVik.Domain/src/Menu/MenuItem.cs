/*
 * Defines a sellable menu item with its category, names and descriptions, codes, price and cost,
 * tax, preparation time, tile look, station and printer, stock flag, variants and the ids of its
 * modifier groups, and the variant (size or kind) that can replace the item's price.
 */
using GalreVik.Domain.Common;

namespace GalreVik.Domain.Menu;

public sealed class MenuItem : Entity, IActivatable, IBilingualName
{
    public Guid CategoryId { get; set; }
    public string NameEn { get; set; } = "";
    public string NameAr { get; set; } = "";
    public string? DescriptionEn { get; set; }
    public string? DescriptionAr { get; set; }
    public string? Sku { get; set; }
    public string? Barcode { get; set; }
    public decimal Price { get; set; }
    public decimal Cost { get; set; }
    /// <summary>The price is typed in at the time of sale.</summary>
    public bool OpenPrice { get; set; }
    public bool IsTaxable { get; set; } = true;
    /// <summary>Percent; null means the default tax rate.</summary>
    public decimal? TaxRate { get; set; }
    public int PreparationMinutes { get; set; }
    /// <summary>The tile colour; null falls back to the category colour.</summary>
    public string? Color { get; set; }
    /// <summary>A file name inside the images directory.</summary>
    public string? ImageFile { get; set; }
    public int DisplayOrder { get; set; }
    /// <summary>Overrides the category station.</summary>
    public Guid? KitchenStationId { get; set; }
    /// <summary>Overrides the category printer.</summary>
    public Guid? PrinterId { get; set; }
    public bool IsOutOfStock { get; set; }
    public List<ItemVariant> Variants { get; set; } = [];
    public List<Guid> ModifierGroupIds { get; set; } = [];
    public bool IsActive { get; set; } = true;
}

/// <summary>A size or kind of a menu item; when chosen, its price and cost replace the item's.</summary>
public sealed class ItemVariant : IBilingualName
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string NameEn { get; set; } = "";
    public string NameAr { get; set; } = "";
    public decimal Price { get; set; }
    public decimal Cost { get; set; }
    public string? Sku { get; set; }
    public string? Barcode { get; set; }
    public bool IsDefault { get; set; }
    public bool IsActive { get; set; } = true;
}
