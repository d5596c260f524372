/*
 * Declares what the inventory screens can do. They read and save items and units, post stock
 * changes as adjustments (counts, manual entries and transfers), record waste, and read movements,
 * alerts and past adjustments back. Each call that changes stock takes a reason string and returns
 * the record it created.
 */
using GalreVik.Domain.Inventory;

namespace GalreVik.Application.Inventory;

/// <summary>
/// Inventory screens' access to the foundation-owned item/unit master (DEVIATIONS §4), stock adjustments,
/// and alert runs. Movements and counts go through <see cref="IStockEngine"/>.
/// </summary>
public interface IInventoryService
{
    Task<List<InventoryItem>> GetItemsAsync(bool includeInactive = true, CancellationToken ct = default);
    /// <summary>
    /// openingQuantity defaults to 0, so a caller that leaves it out passes zero opening stock with
    /// the item.
    /// </summary>
    Task<InventoryItem> SaveItemAsync(InventoryItem item, decimal openingQuantity = 0, CancellationToken ct = default);
    Task<List<UnitOfMeasure>> GetUnitsAsync(CancellationToken ct = default);
    Task<UnitOfMeasure> SaveUnitAsync(UnitOfMeasure unit, CancellationToken ct = default);

    /// <summary>Apply adjust-only stock counts (permission-gated).</summary>
    Task<StockAdjustment> AdjustAsync(IReadOnlyList<StockCountLine> lines, string reason, CancellationToken ct = default);

    /// <summary>Manual stock entry: an unplanned purchase receipt (adjustment sub-mode).</summary>
    Task<StockAdjustment> ManualEntryAsync(IReadOnlyList<StockMoveLine> lines, string reason, CancellationToken ct = default);

    /// <summary>
    /// incoming sets the direction of the transfer relative to location. The lines have the same
    /// shape as in ManualEntryAsync, and the result is a StockAdjustment, like the other adjustment
    /// modes.
    /// </summary>
    Task<StockAdjustment> TransferAsync(IReadOnlyList<StockMoveLine> lines, bool incoming, string location,
        string reason, CancellationToken ct = default);

    Task<WasteRecord> RecordWasteAsync(WasteRequest request, CancellationToken ct = default);
    /// <summary>
    /// from and to are DateOnly values, so the waste query covers whole days.
    /// </summary>
    Task<List<WasteRecord>> GetWasteAsync(DateOnly from, DateOnly to, CancellationToken ct = default);
    Task<List<InventoryTransaction>> GetMovementsAsync(MovementQuery query, CancellationToken ct = default);
    Task<List<StockAlert>> GetAlertsAsync(CancellationToken ct = default);
    Task<List<StockAdjustment>> GetAdjustmentsAsync(CancellationToken ct = default);
}
