/*
 * Defines one payment row against an order. A row carries the kind and method, the amount fields,
 * and the shift, user and business date. It also holds cancellation details and copied order,
 * method and user names. The order and the customer are referenced only by id.
 */
using GalreVik.Domain.Common;

namespace GalreVik.Domain.Payments;

/// <summary>
/// One payment attempt against an order. Kept as a row of its own rather than
/// a pair of columns on the order so that a client's double-tap does not
/// record two rows: <see cref="IdempotencyKey"/> is the client-generated key
/// (spec §18.3), and any row with status <see cref="PaymentStatus.Completed"/>
/// is what counts toward the order balance.
/// </summary>
public sealed class Payment : Entity
{
    public Guid OrderId { get; set; }

    public PaymentKind Kind { get; set; }

    /// <summary>
    /// What is subtracted from the order balance. For cash this is the gross
    /// cash leg, which may exceed the order's remaining balance (that is how
    /// change is given) — <see cref="Tendered"/> is what physically changed
    /// hands and is used for till reconciliation.
    /// </summary>
    public decimal Amount { get; set; }

    /// <summary>
    /// Tendered and Change are separate stored values; nothing here derives either one from Amount.
    /// </summary>
    public decimal Tendered { get; set; }
    public decimal Change { get; set; }

    public string? Reference { get; set; }           // card auth code, InstaPay txn id
    public string MethodCode { get; set; } = "";
    public PaymentStatus Status { get; set; }

    /// <summary>
    /// Null when the payment is not tied to a shift.
    /// </summary>
    public Guid? ShiftId { get; set; }
    public Guid UserId { get; set; }
    /// <summary>
    /// A DateOnly, so it has no time-of-day part; it is kept apart from any timestamp.
    /// </summary>
    public DateOnly BusinessDate { get; set; }

    /// <summary>Loyalty points earned by this payment.</summary>
    public int LoyaltyPoints { get; set; }

    /// <summary>
    /// Who "settled" this bill — the <c>Customer</c> entity lives in a different
    /// aggregate (<c>GalreVik.Domain.Customers</c>), so this is a plain id, never a
    /// navigation property. Left <see langword="null"/> for walk-in payments.
    /// </summary>
    public Guid? CustomerId { get; set; }

    /// <summary>
    /// The four cancellation fields are all nullable and are kept apart from Status. Nothing here
    /// keeps them in agreement with a cancelled status.
    /// </summary>
    public DateTime? CancelledAt { get; set; }
    public Guid? CancelledBy { get; set; }
    public string? CancelReason { get; set; }
    public Guid? CancelAuthorizedBy { get; set; }

    public string OrderNumber { get; set; } = "";
    public string MethodNameEn { get; set; } = "";
    public string MethodNameAr { get; set; } = "";
    /// <summary>
    /// Defaults to an empty string; this type does not enforce uniqueness.
    /// </summary>
    public string IdempotencyKey { get; set; } = "";
    public string UserName { get; set; } = "";
}
