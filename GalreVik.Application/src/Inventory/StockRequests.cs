/*
 * Defines the input shapes for inventory work: counted quantities, movement lines with an explicit
 * unit and an optional cost, waste requests, filters for the movement history, and alerts. They
 * carry data only, and their properties are init-only or positional, so values are fixed once an
 * instance is built.
 */
using GalreVik.Domain.Inventory;

namespace GalreVik.Application.Inventory;

/// <summary>One counted line from the physical inventory sheet.</summary>
public sealed record StockCountLine(Guid ItemId, decimal CountedQuantity);

/// <summary>One line of a stock movement sheet, with its unit given explicitly.</summary>
public sealed record StockMoveLine(Guid ItemId, decimal Quantity, string UnitCode,
    decimal? UnitCost = null);

/// <summary>A request to record wasted stock.</summary>
public sealed class WasteRequest
{
    public WasteSource Source { get; init; }
    public Guid ItemId { get; init; }
    /// <summary>
    /// The portion/size of a product — set when the waste comes from a
    /// specific product.
    /// </summary>
    public Guid? VariantId { get; init; }
    /// <summary>The unit the quantity is expressed in.</summary>
    public string UnitCode { get; init; } = "";
    public decimal Quantity { get; init; }
    /// <summary>
    /// Like UnitCode, ReasonCode holds an empty string rather than null when the initializer leaves
    /// it out.
    /// </summary>
    public string ReasonCode { get; init; } = "";
    /// <summary>
    /// Notes is the only string here that may be null.
    /// </summary>
    public string? Notes { get; init; }
}

/// <summary>Filter for the stock movement history.</summary>
public sealed class MovementQuery
{
    public Guid? ItemId { get; init; }
    public DateOnly? From { get; init; }
    public DateOnly? To { get; init; }
    public StockMovementType? Type { get; init; }
    /// <summary>
    /// Max is 3000 unless the initializer sets another value.
    /// </summary>
    public int Max { get; init; } = 3000;
}

/// <summary>A low-stock or expiring item.</summary>
public sealed record StockAlert(InventoryItem Item, string Kind, decimal Quantity,
    DateOnly? ExpiryDate = null);
