/*
 * Defines a stock item with its codes, names, kind, stock unit, quantity on hand, costs, reorder
 * levels, preferred supplier and pack sizes. IsOut and IsLow are computed on each read: an item
 * at or below zero is out, and one above zero but at or below its minimum is low.
 */
using GalreVik.Domain.Common;

namespace GalreVik.Domain.Inventory;

public sealed class InventoryItem : Entity, IActivatable, IBilingualName
{
    public string Sku { get; set; } = "";
    public string NameEn { get; set; } = "";
    public string NameAr { get; set; } = "";
    public string? Barcode { get; set; }
    public InventoryItemType Type { get; set; }
    /// <summary>The stock unit every quantity and cost of the item is kept in.</summary>
    public string UnitCode { get; set; } = "";
    /// <summary>May go below zero when negative stock is allowed.</summary>
    public decimal Quantity { get; set; }
    public decimal AverageCost { get; set; }
    public decimal LastPurchaseCost { get; set; }
    /// <summary>The reorder level.</summary>
    public decimal MinQuantity { get; set; }
    /// <summary>Null means no maximum.</summary>
    public decimal? MaxQuantity { get; set; }
    public Guid? SupplierId { get; set; }
    /// <summary>The item's own pack sizes, used by <see cref="UnitConverter"/>.</summary>
    public List<PackUnit> PackUnits { get; set; } = [];
    public bool TrackExpiry { get; set; }
    public string? Notes { get; set; }
    public bool IsActive { get; set; } = true;

    public bool IsOut => Quantity <= 0;
    public bool IsLow => !IsOut && MinQuantity > 0 && Quantity <= MinQuantity;
}

/// <summary>A pack of the item, e.g. a BOX holding Factor (24) stock units.</summary>
public sealed class PackUnit
{
    public string UnitCode { get; set; } = "";
    public decimal Factor { get; set; }
}
