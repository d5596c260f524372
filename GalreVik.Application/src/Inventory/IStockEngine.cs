using GalreVik.Application.Abstractions;
using GalreVik.Domain.Inventory;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Payments;

namespace GalreVik.Application.Inventory;

/// <summary>
/// The ONLY owner of <c>InventoryItem.Quantity</c> (ARCHITECTURE §6A, DATABASE §6). Every workflow that
/// needs stock to move does it through here, so balances and the ledger can never drift apart.
/// </summary>
public interface IStockEngine
{
    /// <summary>Post one movement. Inserts the ledger line and adjusts the balance atomically.
    /// Items with <c>TracksStock = false</c> post history but never a balance.</summary>
    Task<InventoryTransaction> PostAsync(IDataTransaction tx, Guid itemId, StockMovementType type,
        decimal quantity, decimal? unitCost, StockReference reference,
        DateOnly? expiry = null, string? batchNo = null, bool enforceAvailability = false, bool allowShortfall = false);

    /// <summary>Explode an order's lines through recipes/modifiers and deduct stock at <see cref="OrderItem.UnitCost"/> (locked for sale).</summary>
    Task DeductSaleAsync(IDataTransaction tx, Order order);

    /// <summary>Return stock for a refund, proportional to the amount refunded (DEVIATIONS §8). Quantities
    /// refunded earlier are not returned twice — the order's deduction is the single source of truth.</summary>
    Task ReturnRefundAsync(IDataTransaction tx, Order order, Refund refund);

    /// <summary>Waste a line quantity from an ORDER (Waste Tracking screen): books a 'waste' movement
    /// at the line's locked cost. Permission/approval is the caller's job (DEVIATIONS §9).</summary>
    Task<decimal> WasteOrderLineAsync(IDataTransaction tx, Order order, OrderItem line, decimal quantity,
        string reasonCode);

    // ---------------- costing ----------------

    /// <summary>The recipe ingredient quantities an item sells as (variant recipe else its own base recipe,
    /// plus the recipe of each chosen modifier), as stock-unit quantities per one sold unit — i.e. what one
    /// unit of this item consumes. Used to SNAPSHOT ingredient cost onto a line at sale time (DEVIATIONS §7)
    /// and by <see cref="DeductSaleAsync"/>.</summary>
    Task<Dictionary<Guid, decimal>> IngredientsForAsync(IDataTransaction tx, Guid menuItemId, Guid? variantId,
        IEnumerable<(Guid GroupId, Guid OptionId, decimal Quantity)> modifiers);

    /// <summary>Unit converter over the live unit table, for costing computations.</summary>
    Task<UnitConverter> ConverterAsync(IDataTransaction tx);
}
