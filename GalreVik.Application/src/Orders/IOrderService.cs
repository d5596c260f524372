/*
 * Declares every change a cashier can make to an order. Each call takes the order id and returns
 * the recomposed Order, or a KitchenResult or order pair for sends, cancels and splits. An order
 * goes from CreateAsync through line edits, optional Hold/Recall and SendToKitchenAsync to payment
 * on the payment service. It can also leave through CancelAsync, DiscardEmptyAsync, MergeAsync or
 * SplitAsync. Sensitive edits take an optional ApprovalToken, and often a VoidRequest, that the
 * service checks itself. Whether a line has been sent to the kitchen decides which of these rules
 * apply.
 */
using GalreVik.Domain.Orders;

namespace GalreVik.Application.Orders;

/// <summary>
/// The cashier's only path to order state (DATABASE §4.3, sales workflow V12 §2-3). A single order,
/// payment collection and stock movement are one operation (ARCHITECTURE §10), so the charge side
/// lives on <see cref="Payments.IPaymentService"/>, which drives the transitions here.
/// Pricing is computed server-side from the catalog; the caller sets money only through an approved
/// price override (V12 §6.6, security addendum §2.10).
/// </summary>
public interface IOrderService
{
    /// <summary>
    /// SERVER COLLECTION (mandatory): all open/held tickets across terminals.
    /// </summary>
    Task<List<Order>> GetOpenOrdersAsync(CancellationToken ct = default);

    /// <summary>Begin an order (V12 §2.1/§2.2): identity, type, table, customer, router fields.</summary>
    Task<Order> CreateAsync(NewOrderRequest request, CancellationToken ct = default);

    /// <summary>
    /// Fetches one order by its id. FindByNumberAsync handles the number a customer quotes, and
    /// SearchAsync handles filtered history. Every changing call returns the Order after the
    /// change, so a caller can replace its copy without calling this again.
    /// </summary>
    Task<Order> GetAsync(Guid orderId, CancellationToken ct = default);

    /// <summary>Lookup by the aggregate number the customer was told or shown on the receipt.</summary>
    Task<Order?> FindByNumberAsync(string number, CancellationToken ct = default);

    /// <summary>Order history for the blind reprint flow and refunds (permission-gated at the caller).</summary>
    Task<List<Order>> SearchAsync(OrderQuery query, CancellationToken ct = default);

    /// <summary>
    /// Returns only held orders. GetOpenOrdersAsync covers open and held tickets across terminals.
    /// RecallAsync moves an order from this list back to the counter.
    /// </summary>
    Task<List<Order>> GetHeldOrdersAsync(CancellationToken ct = default);

    /// <summary>Add an item line. <paramref name="modifiers"/> carry signed money deltas resolved by the caller.</summary>
    Task<Order> AddItemAsync(Guid orderId, AddItemRequest request, CancellationToken ct = default);

    /// <summary>Change a line's quantity. An unposted line (nothing sent to the kitchen) only needs the
    /// line's creation as the guard. A posted line needs <c>void</c> + a direction-scoped
    /// <c>ApprovalToken</c> owned by the request's actor; pass <paramref name="voidReason"/> with it so
    /// an increase points the audit's void at a real reason like any other void. An ex-post reduction of
    /// a posted line then books a compensating 'wasted' movement (DEVIATIONS §5). Recalculates, overall
    /// discount included.</summary>
    Task<Order> ChangeQuantityAsync(Guid orderId, Guid lineId, decimal quantity,
        VoidRequest? voidReason = null, Security.ApprovalToken? approval = null,
        CancellationToken ct = default);

    /// <summary>Replace a line's modifier selection and notes, repricing the line from the catalog.
    /// <paramref name="variantId"/> replaces the line's own snapshot. Posted lines count as in use.</summary>
    Task<Order> UpdateLineAsync(Guid orderId, Guid lineId, List<ModifierSelection> modifiers, string? notes,
        Guid? variantId = null, CancellationToken ct = default);

    /// <summary>
    /// Remove a line. An unposted line (nothing sent to the kitchen) needs the line's creation as the
    /// only audit — <paramref name="reason"/>/<paramref name="approval"/> may be omitted.
    /// A posted line needs <c>void</c>, a recorded <c>voids</c> row with an approver, and a
    /// quantity-scoped <c>ApprovalToken</c> owned by the request's actor itself (authorization addendum §6).
    /// An ex-post reduction of a posted line books a compensating 'wasted' movement (DEVIATIONS §5).
    /// </summary>
    Task<Order> RemoveLineAsync(Guid orderId, Guid lineId, VoidRequest reason,
        Security.ApprovalToken? approval = null, CancellationToken ct = default);

    /// <summary>Set (or clear, with an empty value) a line discount. <c>discount</c> + an
    /// <c>ApprovalToken</c> when nonzero; an owner token also satisfies the manager check (V12 §6.4).
    /// A fixed amount equal to the line subtotal is a complete (100%) discount and is approved at the
    /// complete-discount level (V12 §6.5).</summary>
    Task<Order> SetLineDiscountAsync(Guid orderId, Guid lineId, DiscountInfo? discount,
        Security.ApprovalToken? approval = null, CancellationToken ct = default);

    /// <summary>Set (or clear) the order-level discount, applied after line discounts (V12 §6.6).</summary>
    Task<Order> SetOrderDiscountAsync(Guid orderId, DiscountInfo? discount,
        Security.ApprovalToken? approval = null, CancellationToken ct = default);

    /// <summary>Replace a line's unit price, with the reason and an optional approval token.</summary>
    Task<Order> OverridePriceAsync(Guid orderId, Guid lineId, decimal newUnitPrice, string reason,
        Security.ApprovalToken? approval = null, CancellationToken ct = default);

    /// <summary>Replace the order's operational details — source, customer, driver, and (for open-table
    /// orders) the covers count — without applying any status transition: the covers edit keeps whatever
    /// status the order already has (dine-in flow).</summary>
    Task<Order> SetDetailsAsync(Guid orderId, OrderDetails details, CancellationToken ct = default);

    /// <summary>
    /// Parks the order, and RecallAsync is its counterpart. A held order can also come from
    /// SplitAsync, which creates its new order as held. DiscardEmptyAsync still drops a held order
    /// whose lines are all expected. SetDetailsAsync leaves a held order held, because it applies
    /// no status transition.
    /// </summary>
    Task<Order> HoldAsync(Guid orderId, CancellationToken ct = default);

    /// <summary>Resume a held order and move it back to the counter for payment (V12 §2.4).</summary>
    Task<Order> RecallAsync(Guid orderId, CancellationToken ct = default);

    /// <summary>
    /// Kitchen routing: open tickets for unsent lines, push figures to the KDS tables, mark sent,
    /// and flip the order to in_kitchen (V12 §10.1: kitchen send changes order status).
    /// </summary>
    Task<KitchenResult> SendToKitchenAsync(Guid orderId, CancellationToken ct = default);

    /// <summary>
    /// Cancel an order that went to the kitchen but has no payment (V12 §2.5). Payments on the
    /// order are settled first (one-charge = one-refund); voids the untouched lines, kills the order's
    /// open tickets on every station, releases the table, logs <c>void_reason</c>/<c>void_owner</c> and
    /// records the cancellation. An empty order is <c>Discarded</c> instead. Permission/approval match
    /// removing a line.
    /// </summary>
    Task<KitchenResult> CancelAsync(Guid orderId, VoidRequest reason,
        Security.ApprovalToken? approval = null, CancellationToken ct = default);

    /// <summary>Drop an order that never reached the kitchen and has no payment and nothing on it worth
    /// keeping: a <c>new</c>/<c>held</c> order with only expected lines. The FORM's Back button discards
    /// the blank order it created, and startup crash recovery discards stale blank drafts — an order
    /// that has been worked on is cancelled or auto-held instead, never lost (no silent arrears-data
    /// loss). No-op for any order that does not qualify.</summary>
    Task DiscardEmptyAsync(Guid orderId, CancellationToken ct = default);

    /// <summary>Move an active open table to another table: the serializing unique index on
    /// <c>orders.TableId</c> forces the target free and active in the same transaction; the old table is
    /// cleared, both logged in the order events, and both tables' snapshots are corrected (the target's
    /// totals and updater too).</summary>
    Task<Order> TransferTableAsync(Guid orderId, Guid newTableId, CancellationToken ct = default);

    /// <summary>Move all lines of the source open order onto the target (bill merge): the source keeps its
    /// id/number/link row but empties and closes as 'discarded' (open_table_complete), the target's
    /// best-table link is retargeted, and both are recomposed. Refuses unless both orders share one open
    /// table (or are orphan orders), both are in progress, and the source has NO settled payment — a paid
    /// source having its lines folded into the target would orphan those payments, so it is refused with
    /// "Settle or refund the payments first" (the arrears merge fee is the one sanctioned payment-bearing
    /// source: its lines are lines-only and must remain foldable). Sent lines are safe — their KDS
    /// tickets are keyed by line id, not order id.</summary>
    Task<Order> MergeAsync(Guid targetOrderId, Guid sourceOrderId, CancellationToken ct = default);

    /// <summary>Split selected qty of lines onto a new held order with the same type/table (one pass). NO posted line
    /// is ever moved — not even a qty=0 void: the source keeps lines/tickets/stock and is recomposed
    /// around what stays; each positive request must be <see cref="OrderLineStatus.Expected"/>. The source
    /// must keep at least one selected line. The new order numbers and follows the order-creation
    /// rule; neither order is paid; callers get both.</summary>
    Task<(Order Source, Order New)> SplitAsync(Guid orderId,
        IReadOnlyDictionary<Guid, decimal> lineQuantities, CancellationToken ct = default);
}
