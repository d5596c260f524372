/*
 * Defines a unit of measure with its dimension and its factor to the dimension's base unit (G,
 * ML, PCS). Packaging units (BOX, PACK) have no fixed size and convert only through an item's
 * pack units.
 */
using GalreVik.Domain.Common;

namespace GalreVik.Domain.Inventory;

public sealed class UnitOfMeasure : Entity, IActivatable, IBilingualName
{
    public string Code { get; set; } = "";
    public string NameEn { get; set; } = "";
    public string NameAr { get; set; } = "";
    public UnitDimension Dimension { get; set; }
    /// <summary>Base units in one of this unit, e.g. 1000 for KG.</summary>
    public decimal FactorToBase { get; set; }
    public bool IsPackaging { get; set; }
    /// <summary>A built-in unit, whose code, factor and dimension cannot be changed.</summary>
    public bool IsSystem { get; set; }
    public bool IsActive { get; set; } = true;
}
