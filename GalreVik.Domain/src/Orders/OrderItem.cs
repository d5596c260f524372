/*
 * Defines an order line with its menu snapshot (names, price, cost, tax rate, station), its chosen
 * modifiers, discount and price override, kitchen and void state, and refunded quantities. The
 * amount fields are stored values written only by OrderCalculator.Recalculate. Also defines the
 * modifier snapshot, the discount and the price-override records a line or an order carries.
 */
using GalreVik.Domain.Common;

namespace GalreVik.Domain.Orders;

/// <summary>
/// One order line. Names, prices, cost and tax rate are copied from the menu when the line is added,
/// so later menu edits leave the line unchanged.
/// </summary>
public sealed class OrderItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public int LineNo { get; set; }
    public Guid MenuItemId { get; set; }
    public Guid? VariantId { get; set; }
    public Guid? CategoryId { get; set; }
    public Guid? KitchenStationId { get; set; }
    public string NameEn { get; set; } = "";
    public string NameAr { get; set; } = "";
    public string? VariantNameEn { get; set; }
    public string? VariantNameAr { get; set; }
    public string? Sku { get; set; }

    public decimal Quantity { get; set; }
    /// <summary>Unit price without modifiers; a price override replaces it.</summary>
    public decimal UnitPrice { get; set; }
    /// <summary>The menu price the line started with, kept across overrides.</summary>
    public decimal OriginalUnitPrice { get; set; }
    public decimal UnitCost { get; set; }
    /// <summary>Percent, e.g. 5 for 5 %; 0 when the line is not taxed.</summary>
    public decimal TaxRate { get; set; }
    public int PreparationMinutes { get; set; }
    public List<OrderItemModifier> Modifiers { get; set; } = [];
    public string? Notes { get; set; }
    public DiscountInfo? Discount { get; set; }
    public PriceOverrideInfo? PriceOverride { get; set; }

    public OrderLineStatus Status { get; set; }
    public KitchenState KitchenStatus { get; set; }
    /// <summary>The order's kitchen batch the line was sent with; 0 until sent.</summary>
    public int SentBatch { get; set; }
    public bool IsSent => SentBatch > 0;

    /// <summary>Unit price including the modifiers.</summary>
    public decimal UnitTotal => UnitPrice + Modifiers.Sum(m => m.UnitPrice * m.Quantity);

    /// <summary>
    /// Written by OrderCalculator: GrossAmount is UnitTotal × Quantity rounded; NetAmount is GrossAmount
    /// less ItemDiscountAmount and OrderDiscountShare; TaxAmount is the tax in (tax-inclusive prices) or
    /// on (tax-exclusive prices) NetAmount; LineTotal is what the customer pays for the line, tax
    /// included.
    /// </summary>
    public decimal GrossAmount { get; set; }
    public decimal ItemDiscountAmount { get; set; }
    public decimal OrderDiscountShare { get; set; }
    public decimal NetAmount { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal LineTotal { get; set; }

    public decimal RefundedQuantity { get; set; }
    public decimal RefundedAmount { get; set; }
    public decimal RefundableQuantity => Quantity - RefundedQuantity;

    public string? VoidReason { get; set; }
    public Guid? VoidedBy { get; set; }
    public DateTime? VoidedAt { get; set; }
    public Guid? VoidAuthorizedBy { get; set; }

    /// <summary>The line name with the variant in brackets, e.g. "Burger (Large)".</summary>
    public string DisplayName(bool arabic)
    {
        var variant = VariantNameEn.Pick(VariantNameAr, arabic);
        var name = NameEn.Pick(NameAr, arabic);
        return variant.Length == 0 ? name : $"{name} ({variant})";
    }
}

/// <summary>A chosen modifier option, copied from the menu when the line was added.</summary>
public sealed class OrderItemModifier
{
    public Guid GroupId { get; set; }
    public string GroupNameEn { get; set; } = "";
    public string GroupNameAr { get; set; } = "";
    public Guid OptionId { get; set; }
    public string NameEn { get; set; } = "";
    public string NameAr { get; set; } = "";
    /// <summary>A whole number of at least 1.</summary>
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }

    /// <summary>The option name, with "×n" added when more than one was chosen, e.g. "Cheese ×2".</summary>
    public string DisplayName(bool arabic)
    {
        var name = NameEn.Pick(NameAr, arabic);
        return Quantity > 1 ? $"{name} ×{Quantity.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}" : name;
    }
}

/// <summary>
/// A line or order discount. Value is a percent or a money amount by Kind; Amount is its money value,
/// written by OrderCalculator.
/// </summary>
public sealed class DiscountInfo
{
    public DiscountKind Kind { get; set; }
    public decimal Value { get; set; }
    public decimal Amount { get; set; }
    public string ReasonCode { get; set; } = "";
    public string? Reason { get; set; }
    public Guid AppliedBy { get; set; }
    public Guid? AuthorizedBy { get; set; }
    public string? AuthorizedByName { get; set; }
}

/// <summary>A manual price change on a line, with who made it, who approved it and why.</summary>
public sealed class PriceOverrideInfo
{
    public decimal OriginalPrice { get; set; }
    public decimal NewPrice { get; set; }
    public Guid UserId { get; set; }
    public Guid? AuthorizedBy { get; set; }
    public string? AuthorizedByName { get; set; }
    public string Reason { get; set; } = "";
    public DateTime At { get; set; }
}
