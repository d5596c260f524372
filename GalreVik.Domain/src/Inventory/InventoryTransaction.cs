/*
 * Stores one stock movement for an item: its quantity, unit cost and resulting balance, an
 * optional link to a source document and user, and a business date. The class does not compute
 * BalanceAfter, so whatever writes the row must set it.
 */
using GalreVik.Domain.Common;

namespace GalreVik.Domain.Inventory;

/// <summary>The stock ledger. Every change to on-hand stock is an immutable row here, so stock is always explainable and auditable.</summary>
public sealed class InventoryTransaction : Entity
{
    public Guid ItemId { get; set; }
    public string ItemName { get; set; } = "";
    public StockMovementType Type { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitCost { get; set; }
    public decimal BalanceAfter { get; set; }
    public string? ReferenceType { get; set; }
    public Guid? ReferenceId { get; set; }
    public string? ReferenceNumber { get; set; }
    public string? Reason { get; set; }
    public Guid? UserId { get; set; }
    public string? UserName { get; set; }
    public DateOnly BusinessDate { get; set; }
    /// <summary>Expiry/batch are denormalised onto the movement for fast expiry and traceability reporting.</summary>
    public DateOnly? ExpiryDate { get; set; }
    public string? BatchNo { get; set; }
    /// <summary>
    /// Value is computed on each read rather than stored. It keeps the sign of Quantity, so a
    /// quantity of −2 at a unit cost of 1.5 gives −3.
    /// </summary>
    public decimal Value => Quantity * UnitCost;
}
