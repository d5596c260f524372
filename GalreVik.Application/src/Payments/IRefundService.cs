/*
 * Declares refunds on closed orders. The UI first reads DeliveryFeeRefundedAsync, passes that
 * value and the chosen line quantities to the side-effect-free Preview, and then commits through
 * RefundAsync, which can take an approval token. GetRefundsAsync and SearchAsync read refunds back
 * by order or by date range.
 */
using GalreVik.Domain.Orders;
using GalreVik.Domain.Payments;

namespace GalreVik.Application.Payments;

/// <summary>
/// Refunds (V12 §5.1–5.4 + DEVIATIONS §8): vardiya refunds work after the order is closed,
/// add no sales totals, and restore stock/money proportionally to the amount returned
/// (the order's deduction is the single source of truth for restocking).
/// </summary>
public interface IRefundService
{
    /// <summary>Side-effect-free tender split: walks order payments newest-first returning each to the source
    /// it enriched (drawer cash first, card, then arrears last); the delivery fee is attributed first.</summary>
    RefundPreview Preview(Order order, IReadOnlyDictionary<Guid, decimal> lines, bool includeDeliveryFee,
        decimal deliveryFeeRefunded);

    /// <summary>Previously refunded delivery fee for this order — passed to <see cref="Preview"/> so the UI
    /// never offers the fee twice.</summary>
    Task<decimal> DeliveryFeeRefundedAsync(Guid orderId, CancellationToken ct = default);

    /// <summary>
    /// This is the call that records a refund. Preview and DeliveryFeeRefundedAsync only read.
    /// </summary>
    Task<RefundResult> RefundAsync(RefundRequest request, Security.ApprovalToken? approval = null,
        CancellationToken ct = default);

    Task<List<Refund>> GetRefundsAsync(Guid orderId, CancellationToken ct = default);

    /// <summary>Period refund search (V12 §5.3): partial matches on receipt number and item name.</summary>
    Task<List<Refund>> SearchAsync(DateOnly from, DateOnly to, CancellationToken ct = default);
}
