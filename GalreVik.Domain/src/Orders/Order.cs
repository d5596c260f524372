/*
 * Defines the order aggregate and its journal entries. An order carries its lines, table, waiter,
 * customer and delivery links, its states, the payment, refund and kitchen counters, and the money
 * totals. The totals are stored values written only by OrderCalculator.Recalculate; ActiveItems,
 * Balance, IsEditable and IsFinal are computed on each read.
 */
using GalreVik.Domain.Common;

namespace GalreVik.Domain.Orders;

/// <summary>
/// A sale from its first line to payment. Status, PaymentState, RefundState and KitchenState start at
/// their enums' first members (Open, Unpaid, None, NotSent).
/// </summary>
public sealed class Order : Entity
{
    public string Number { get; set; } = "";
    /// <summary>Daily queue number, counted per business date.</summary>
    public int QueueNumber { get; set; }
    public DateOnly BusinessDate { get; set; }
    public OrderType Type { get; set; }
    public OrderStatus Status { get; set; }
    public PaymentState PaymentState { get; set; }
    public RefundState RefundState { get; set; }
    /// <summary>The aggregate of the order's kitchen tickets.</summary>
    public KitchenState KitchenState { get; set; }

    /// <summary>Every line, voided ones included.</summary>
    public List<OrderItem> Items { get; set; } = [];
    public IEnumerable<OrderItem> ActiveItems => Items.Where(i => i.Status == OrderLineStatus.Active);
    public List<OrderEvent> History { get; set; } = [];

    public int Guests { get; set; }
    public Guid CashierId { get; set; }
    public string CashierName { get; set; } = "";
    public Guid? WaiterId { get; set; }
    public string? WaiterName { get; set; }
    public Guid? ShiftId { get; set; }

    public Guid? CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }

    public List<Guid> TableIds { get; set; } = [];
    /// <summary>The table names joined, e.g. "T1 + T2".</summary>
    public string? TableLabel { get; set; }

    public Guid? DeliveryId { get; set; }
    public decimal DeliveryFee { get; set; }
    public decimal ServiceChargePercent { get; set; }
    /// <summary>Whole-order discount; null means none.</summary>
    public DiscountInfo? Discount { get; set; }

    /// <summary>
    /// Written by OrderCalculator. Subtotal − ItemDiscountTotal − OrderDiscountTotal + ServiceCharge +
    /// DeliveryFee + (Tax when not TaxInclusive) + RoundingAdjustment = Total.
    /// </summary>
    public decimal Subtotal { get; set; }
    public decimal ItemDiscountTotal { get; set; }
    public decimal OrderDiscountTotal { get; set; }
    public decimal ServiceCharge { get; set; }
    /// <summary>The tax part of the delivery fee, included in <see cref="Tax"/>.</summary>
    public decimal DeliveryTax { get; set; }
    public decimal Tax { get; set; }
    public bool TaxInclusive { get; set; }
    public decimal RoundingAdjustment { get; set; }
    public decimal Total { get; set; }

    public decimal PaidAmount { get; set; }
    /// <summary>What is still owed, never below zero.</summary>
    public decimal Balance => Math.Max(0, Total - PaidAmount);
    public decimal RefundedAmount { get; set; }
    public int LoyaltyPointsEarned { get; set; }
    public int ReceiptPrintCount { get; set; }

    /// <summary>Counts the sends to the kitchen; each sent line keeps the batch number it went with.</summary>
    public int KitchenBatch { get; set; }
    public DateTime? SentToKitchenAt { get; set; }
    /// <summary>0 to 2, copied to the kitchen tickets.</summary>
    public int Priority { get; set; }
    public string? Notes { get; set; }
    /// <summary>Set once the sale has been taken out of stock, so it is deducted only once.</summary>
    public bool StockDeducted { get; set; }

    public DateTime? HeldAt { get; set; }
    public DateTime? PaidAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public DateTime? CancelledAt { get; set; }
    public Guid? CancelledBy { get; set; }
    public string? CancelReason { get; set; }
    public Guid? CancelAuthorizedBy { get; set; }
    public Guid? SplitFromOrderId { get; set; }

    /// <summary>Lines and details may change only while the order is open or held and not fully paid.</summary>
    public bool IsEditable => Status is OrderStatus.Open or OrderStatus.Held && PaymentState != PaymentState.Paid;
    /// <summary>Paid, completed, cancelled and voided orders are finished.</summary>
    public bool IsFinal => Status is OrderStatus.Paid or OrderStatus.Completed or OrderStatus.Cancelled or OrderStatus.Voided;

    /// <summary>Appends an entry to <see cref="History"/>; the note is plain text or an <see cref="OrderNote"/> string.</summary>
    public void AddEvent(string type, DateTime at, Guid? userId = null, string? userName = null, string? note = null)
        => History.Add(new OrderEvent { Type = type, At = at, UserId = userId, UserName = userName, Note = note });
}

/// <summary>
/// One journal entry of an order or a delivery. Type is an <see cref="OrderEvents"/> name on orders
/// and a DeliveryStatus name on deliveries.
/// </summary>
public sealed class OrderEvent
{
    public string Type { get; set; } = "";
    public DateTime At { get; set; }
    public Guid? UserId { get; set; }
    public string? UserName { get; set; }
    public string? Note { get; set; }
}
