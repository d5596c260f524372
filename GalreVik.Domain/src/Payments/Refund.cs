/*
 * Defines a refund document and its lines. It holds the refunded amount split into tax and
 * delivery fee, the payment kind and method names, whether stock was returned, and the requester
 * and optional authoriser with their names. It also records the shift and the loyalty points taken
 * back.
 */
using GalreVik.Domain.Common;

namespace GalreVik.Domain.Payments;

/// <summary>
/// A refund after the sale was settled — a distinct document rather than an
/// edit to the original payment, recording who asked, who authorized and why.
/// </summary>
public sealed class Refund : Entity
{
    public string Number { get; set; } = "";

    public Guid OrderId { get; set; }
    public string OrderNumber { get; set; } = "";

    public DateOnly BusinessDate { get; set; }

    public List<RefundLine> Lines { get; set; } = [];

    /// <summary>
    /// Amount, TaxAmount and DeliveryFeeAmount are stored separately. Nothing here relates them to
    /// each other or sums them from Lines.
    /// </summary>
    public decimal Amount { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal DeliveryFeeAmount { get; set; }
    public string MethodCode { get; set; } = "";
    public string MethodNameEn { get; set; } = "";
    public string MethodNameAr { get; set; } = "";
    public PaymentKind Kind { get; set; }
    public bool ReturnedToStock { get; set; }

    public string ReasonCode { get; set; } = "";
    public string Reason { get; set; } = "";

    public Guid RequestedBy { get; set; }
    public string RequestedByName { get; set; } = "";
    /// <summary>
    /// Nullable, unlike RequestedBy, so a refund can be recorded without an authoriser.
    /// </summary>
    public Guid? AuthorizedBy { get; set; }
    public string? AuthorizedByName { get; set; }
    public string? AuthMethod { get; set; }

    public Guid? ShiftId { get; set; }
    public int LoyaltyPointsReversed { get; set; }
    public string IdempotencyKey { get; set; } = "";
}

/// <summary>One refunded order line.</summary>
public sealed class RefundLine
{
    /// <summary>
    /// Refers to the order line only by id. Quantity is a decimal, so fractional quantities are
    /// representable.
    /// </summary>
    public Guid OrderItemId { get; set; }
    public decimal Quantity { get; set; }
    public decimal Amount { get; set; }
    public decimal TaxAmount { get; set; }
    public string NameEn { get; set; } = "";
    public string NameAr { get; set; } = "";
}
