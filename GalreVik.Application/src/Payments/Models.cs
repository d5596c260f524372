/*
 * Carries data into and out of the payment step. The request names an order, its payment lines
 * split by method and a deduplication key. The result gives back the order, the recorded payments
 * and change, and the flags that checkout reads to decide whether to print tickets and a receipt
 * and whether to open the drawer.
 */
using GalreVik.Domain.Orders;
using GalreVik.Domain.Payments;

namespace GalreVik.Application.Payments;

/// <summary>A requested payment split across one or more methods.</summary>
public sealed record PaymentLine(
    string MethodCode,
    decimal Amount,
    decimal Tendered = 0m,
    string? Reference = null,
    int LoyaltyPoints = 0);

/// <summary>Input to the payment orchestrator.</summary>
public sealed class PaymentRequest
{
    public Guid OrderId { get; init; }
    /// <summary>
    /// The lines default to an empty list, never null.
    /// </summary>
    public List<PaymentLine> Lines { get; init; } = new();
    /// <summary>
    /// Deduplicates a double press: a repeated request with the same key
    /// returns the result already recorded rather than charging twice.
    /// </summary>
    public string IdempotencyKey { get; init; } = "";
}

/// <summary>The outcome of recording one sale's payment.</summary>
public sealed record PaymentResult(
    Order Order,
    IReadOnlyList<Payment> Payments,
    decimal Change,
    bool FullyPaid,
    bool OpenDrawer,
    IReadOnlyList<Guid> KitchenTicketIds,
    bool AlreadyProcessed);
