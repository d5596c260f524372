/*
 * Defines the states of an order, its lines, discounts, payment and refund, the kitchen progress
 * of each line, and the string names of order history events. Order, payment and refund states are
 * separate enums, so one order can be Paid in PaymentState and Partial in RefundState at the same
 * time. As first members, Open, DineIn, Active, Percent, Unpaid and None are the defaults when a
 * field of each enum is left unset.
 */
namespace GalreVik.Domain.Orders;

/// <summary>
/// Numeric values follow declaration order, so inserting a member shifts every later value.
/// </summary>
public enum OrderStatus { Open, Held, Paid, Completed, Cancelled, Voided }
public enum OrderType { DineIn, Takeaway, Delivery, Pickup }
public enum OrderLineStatus { Active, Voided }
public enum DiscountKind { Percent, Amount }
public enum PaymentState { Unpaid, PartiallyPaid, Paid }
public enum RefundState { None, Partial, Full }

/// <summary>
/// A line's progress through preparation, independent of <see cref="OrderStatus"/>
/// and <see cref="OrderType"/>. <see cref="KitchenState.NotSent"/> means the line
/// has not been sent to the kitchen.
/// </summary>
public enum KitchenState
{
    NotSent, New, Accepted, Preparing, Ready, Completed, Cancelled
}

/// <summary>
/// Every event an order's history can record.
/// </summary>
public static class OrderEvents
{
    /// <summary>
    /// ItemVoided, PaymentCancelled, Discount and PriceOverride are spelled the same as
    /// AuditActions constants, so the string alone does not show which class it came from.
    /// </summary>
    public const string Created = "Created";
    public const string Modified = "Modified";
    public const string Held = "Held";
    public const string Recalled = "Recalled";
    public const string SentToKitchen = "SentToKitchen";
    public const string KitchenAccepted = "KitchenAccepted";
    public const string Preparing = "Preparing";
    public const string Ready = "Ready";
    public const string Served = "Served";
    public const string PaymentAdded = "PaymentAdded";
    public const string PaymentCancelled = "PaymentCancelled";
    public const string Paid = "Paid";
    public const string Completed = "Completed";
    public const string Cancelled = "Cancelled";
    public const string Voided = "Voided";
    public const string ItemVoided = "ItemVoided";
    public const string Discount = "Discount";
    public const string PriceOverride = "PriceOverride";
    public const string TableChanged = "TableChanged";
    public const string Merged = "Merged";
    public const string Split = "Split";
    public const string PartiallyRefunded = "PartiallyRefunded";
    public const string FullyRefunded = "FullyRefunded";
    public const string ReceiptPrinted = "ReceiptPrinted";
    public const string ReceiptReprinted = "ReceiptReprinted";
    public const string DeliveryStatus = "DeliveryStatus";
}
