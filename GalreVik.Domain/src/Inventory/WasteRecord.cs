/*
 * Records one waste entry: which source item and optional variant was wasted, how much and in
 * which unit, the reason code, the employee, an estimated cost and the business date, with an
 * optional link to an order.
 */
using GalreVik.Domain.Common;

namespace GalreVik.Domain.Inventory;

/// <summary>
/// A unit of production waste recorded when an order is made. Kept as its own record — traceable to the
/// order and the employee — rather than a bare stock movement, so waste is reportable and accountable.
/// </summary>
public sealed class WasteRecord : Entity
{
    /// <summary>The sale that generated this waste, if any.</summary>
    public Guid? OrderId { get; set; }
    public string Number { get; set; } = "";
    public WasteSource Source { get; set; }
    public Guid SourceItemId { get; set; }
    public Guid? VariantId { get; set; }
    public string ItemName { get; set; } = "";
    public decimal Quantity { get; set; }
    /// <summary>
    /// UnitCode is free text and is not checked against known units here.
    /// </summary>
    public string UnitCode { get; set; } = "";
    public string ReasonCode { get; set; } = "";
    public string? Notes { get; set; }
    public Guid EmployeeId { get; set; }
    public string EmployeeName { get; set; } = "";
    /// <summary>
    /// The cost is stored as given; nothing in this class derives it from Quantity.
    /// </summary>
    public decimal EstimatedCost { get; set; }
    public DateOnly BusinessDate { get; set; }
}
