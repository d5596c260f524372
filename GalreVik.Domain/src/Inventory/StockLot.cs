/*
 * Records one receipt of an item as a lot: how much came in, how much is left, the optional expiry
 * and batch, when it was received and its source document.
 */
using GalreVik.Domain.Common;

namespace GalreVik.Domain.Inventory;

/// <summary>
/// A discrete stock purchase/receipt. FIFO is consumed across an item's open lots, and a lot with an
/// expiry is the unit of traceability. Stock on hand is still the running sum of the ledger; lots explain
/// <i>which</i> stock it is and <i>how</i> it was valued.
/// </summary>
public sealed class StockLot : Entity
{
    public Guid ItemId { get; set; }
    public decimal QuantityReceived { get; set; }
    /// <summary>
    /// This is a plain settable value, and nothing here keeps it between zero and QuantityReceived.
    /// </summary>
    public decimal QuantityRemaining { get; set; }
    public DateOnly? ExpiryDate { get; set; }
    public string? BatchNo { get; set; }
    public DateTime ReceivedAt { get; set; }
    /// <summary>The purchase/receiving document this lot came from, if any.</summary>
    public Guid? SourceId { get; set; }
}
