/*
 * Converts quantities between unit codes using a case-insensitive lookup of unit definitions,
 * trying an item's own pack units first. TryConvert holds all the logic: Convert throws when it
 * fails, CanConvert probes it with a quantity of 1, and ToStockUnit targets the item's unit.
 * Defaults supplies a seed list to build a converter from.
 */
using GalreVik.Domain.Common;

namespace GalreVik.Domain.Inventory;

/// <summary>
/// Converts quantities between units of the same dimension and reports whether a conversion exists.
/// Packaging units (box, pack) have no fixed size, so they convert only through an item's <see cref="PackUnit"/>.
/// </summary>
public sealed class UnitConverter
{
    private readonly Dictionary<string, UnitOfMeasure> _units;

    /// <summary>
    /// Codes that differ only in case collapse to the first one supplied, so duplicates do not make
    /// ToDictionary throw.
    /// </summary>
    public UnitConverter(IEnumerable<UnitOfMeasure> units)
        => _units = units.GroupBy(u => u.Code, StringComparer.OrdinalIgnoreCase)
                         .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

    /// <summary>The standard restaurant units a brand-new tenant starts with.</summary>
    public static IReadOnlyList<UnitOfMeasure> Defaults() =>
    [
        new() { Code = "G",    NameEn = "Gram",       NameAr = "جرام",    Dimension = UnitDimension.Mass,   FactorToBase = 1,    IsSystem = true },
        new() { Code = "KG",   NameEn = "Kilogram",   NameAr = "كيلوجرام", Dimension = UnitDimension.Mass,   FactorToBase = 1000, IsSystem = true },
        new() { Code = "ML",   NameEn = "Millilitre", NameAr = "مليلتر",  Dimension = UnitDimension.Volume, FactorToBase = 1,    IsSystem = true },
        new() { Code = "L",    NameEn = "Litre",      NameAr = "لتر",    Dimension = UnitDimension.Volume, FactorToBase = 1000, IsSystem = true },
        new() { Code = "PCS",  NameEn = "Piece",      NameAr = "قطعة",    Dimension = UnitDimension.Count,  FactorToBase = 1,    IsSystem = true },
        new() { Code = "BOX",  NameEn = "Box",        NameAr = "كرتونة",  Dimension = UnitDimension.Count,  FactorToBase = 1,    IsPackaging = true, IsSystem = true },
        new() { Code = "PACK", NameEn = "Pack",       NameAr = "باكيت",   Dimension = UnitDimension.Count,  FactorToBase = 1,    IsPackaging = true, IsSystem = true },
    ];

    /// <summary>
    /// Because this just runs TryConvert on 1, CanConvert and Convert always agree on which unit
    /// pairs work.
    /// </summary>
    public bool CanConvert(string from, string to, InventoryItem? item = null)
        => TryConvert(1m, from, to, item, out _);

    public decimal Convert(decimal quantity, string from, string to, InventoryItem? item = null)
    {
        // The exception carries the key Err.Unit.NoConversion with both codes as arguments.
        if (!TryConvert(quantity, from, to, item, out var result))
            throw new BusinessException("Err.Unit.NoConversion", from, to);
        return result;
    }

    /// <summary>Convert any quantity to the item's stock (base) unit when it is logged in another unit.</summary>
    public decimal ToStockUnit(decimal quantity, string from, InventoryItem item)
        => Convert(quantity, from, item.UnitCode, item);

    public bool TryConvert(decimal quantity, string from, string to, InventoryItem? item, out decimal result)
    {
        // Result is zeroed first, so every false return leaves 0 in the out value.
        result = 0;
        // Identical codes return the quantity unchanged even when neither code is registered.
        if (string.Equals(from, to, StringComparison.OrdinalIgnoreCase)) { result = quantity; return true; }

        // Item-specific pack conversions feed in through the base unit.
        if (item is not null)
        {
            // A source pack is multiplied out to the stock unit and then converted from there. For
            // example, a BOX with Factor 12 on an item stocked in PCS turns 2 BOX into 24 PCS.
            // Packs with a factor of zero or less are ignored.
            var packFrom = item.PackUnits.FirstOrDefault(p => string.Equals(p.UnitCode, from, StringComparison.OrdinalIgnoreCase));
            if (packFrom is not null && packFrom.Factor > 0)
                return TryConvert(quantity * packFrom.Factor, item.UnitCode, to, item, out result);

            // A target pack is reached through the stock unit and then divided by its factor. For
            // example, 3 KG on an item stocked in G with a 500 pack is 3000 / 500 = 6.
            var packTo = item.PackUnits.FirstOrDefault(p => string.Equals(p.UnitCode, to, StringComparison.OrdinalIgnoreCase));
            if (packTo is not null && packTo.Factor > 0 && TryConvert(quantity, from, item.UnitCode, item, out var inBase))
            { result = inBase / packTo.Factor; return true; }
        }

        // Unknown codes make the method return false rather than throw.
        if (!_units.TryGetValue(from, out var a) || !_units.TryGetValue(to, out var b)) return false;
        // Packaging units never convert generically because their size depends on the item. A zero
        // target factor is refused, so the division below never divides by zero.
        if (a.Dimension != b.Dimension || a.IsPackaging || b.IsPackaging || b.FactorToBase == 0) return false;

        // The quantity is scaled up to the base unit and then back down. For example, 2.5 KG to G
        // is 2.5 × 1000 / 1 = 2500, and 750 ML to L is 750 × 1 / 1000 = 0.75.
        result = quantity * a.FactorToBase / b.FactorToBase;
        return true;
    }
}
