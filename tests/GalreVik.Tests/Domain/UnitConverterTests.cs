/*
 * Unit conversion: generic conversion within a dimension through the base unit, an item's own
 * pack sizes, and the pairs that must refuse to convert.
 */
using GalreVik.Domain.Common;
using GalreVik.Domain.Inventory;

namespace GalreVik.Tests.Domain;

public sealed class UnitConverterTests
{
    private static readonly UnitConverter Converter = new(UnitConverter.Defaults());

    private static InventoryItem Item(string unit, params (string Code, decimal Factor)[] packs) =>
        new() { UnitCode = unit, PackUnits = packs.Select(p => new PackUnit { UnitCode = p.Code, Factor = p.Factor }).ToList() };

    [Theory]
    [InlineData(2.5, "KG", "G", 2500)]
    [InlineData(750, "ML", "L", 0.75)]
    [InlineData(3, "pcs", "PCS", 3)]
    [InlineData(1, "NOPE", "nope", 1)]
    public void Converts_within_a_dimension(decimal quantity, string from, string to, decimal expected)
        => Assert.Equal(expected, Converter.Convert(quantity, from, to));

    [Theory]
    [InlineData("PCS", 2, "BOX", "PCS", 24)]   // a BOX of 12 on an item stocked in PCS
    [InlineData("G", 3, "KG", "BAG", 6)]       // to a BAG of 500 G through the stock unit
    [InlineData("PCS", 1, "BOX", "PACK", 2)]   // pack to pack through the stock unit
    [InlineData("KG", 1, "BAG", "G", 500000)]  // a pack on an item stocked in KG
    public void Converts_through_the_items_packs(string stockUnit, decimal quantity, string from, string to, decimal expected)
    {
        var item = stockUnit == "KG" ? Item("KG", ("BAG", 500)) : Item(stockUnit, ("BOX", 12), ("PACK", 6), ("BAG", 500));
        Assert.Equal(expected, Converter.Convert(quantity, from, to, item));
    }

    [Theory]
    [InlineData("KG", "L")]     // other dimension
    [InlineData("BOX", "PCS")]  // packaging without an item pack
    [InlineData("G", "OUNCE")]  // unknown unit
    public void Refuses_what_has_no_conversion(string from, string to)
    {
        Assert.False(Converter.CanConvert(from, to, Item("PCS", ("BOX", 0))));
        var e = Assert.Throws<BusinessException>(() => Converter.Convert(1, from, to));
        Assert.Equal("Err.Unit.NoConversion", e.Code);
    }

    [Fact]
    public void ToStockUnit_targets_the_items_unit()
        => Assert.Equal(0.25m, Converter.ToStockUnit(250, "G", Item("KG")));
}
