/*
 * Holds a refund's data: a request whose init-only properties are set once at construction, and
 * two positional records for the computed preview and the processed outcome.
 */
using GalreVik.Domain.Orders;
using GalreVik.Domain.Payments;

namespace GalreVik.Application.Payments;

public sealed class RefundRequest
{
    public Guid OrderId { get; init; }
    public bool IncludeDeliveryFee { get; init; }
    /// <summary>
    /// Each Guid key can appear only once, and decimal values allow fractional quantities; the
    /// dictionary starts empty.
    /// </summary>
    public Dictionary<Guid, decimal> Lines { get; init; } = new();
    public string MethodCode { get; init; } = "";
    public string ReasonCode { get; init; } = "";
    public string? Reason { get; init; }
    public bool ReturnToStock { get; init; }
    public string IdempotencyKey { get; init; } = "";
}

public sealed record RefundPreview(
    decimal Amount,
    decimal Tax,
    decimal DeliveryFee,
    IReadOnlyList<RefundLine> Lines);

public sealed record RefundResult(
    Refund Refund,
    Order Order,
    bool OpenDrawer = false,
    bool AlreadyProcessed = false);
