/*
 * Records a stock count or correction as a header (number, date, reason, user, optional transfer
 * flag and location) plus one line per item with the previous and new quantity, the difference and
 * the unit cost.
 */
using GalreVik.Domain.Common;

namespace GalreVik.Domain.Inventory;

/// <summary>A physical stock count or manual correction, with the reason and the user who applied it.</summary>
public sealed class StockAdjustment : Entity
{
    public string Number { get; set; } = "";
    public DateOnly BusinessDate { get; set; }
    public string Reason { get; set; } = "";
    public Guid UserId { get; set; }
    public string UserName { get; set; } = "";
    public List<StockAdjustmentLine> Lines { get; set; } = new();

    /// <summary>Internal stock transfer between locations (no valuation change). The transfer-out/in pair share this flag.</summary>
    public bool IsTransfer { get; set; }
    public string? TransferLocation { get; set; }
    /// <summary>Net cost impact of the adjustment (Σ difference × unit cost). Drives inventory-value GL lines.</summary>
    public decimal ValueChange { get; set; }
}

/// <summary>
/// Difference and the header's ValueChange are stored, not recomputed, so the writer must keep them
/// in step. For example, lines of −3 at cost 2 and +1 at cost 5 give a ValueChange of −6 + 5 = −1.
/// </summary>
public sealed class StockAdjustmentLine
{
    public Guid ItemId { get; set; }
    public string ItemName { get; set; } = "";
    public decimal PreviousQuantity { get; set; }
    public decimal NewQuantity { get; set; }
    public decimal Difference { get; set; }
    public decimal UnitCost { get; set; }
}
