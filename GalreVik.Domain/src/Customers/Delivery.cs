/*
 * Tracks one order's delivery: the customer's contact and address held as text, the optional
 * driver, fee, status, notes and business date, a timestamp for each stage, the cash to collect,
 * and an event history.
 */
using GalreVik.Domain.Common;
using GalreVik.Domain.Orders;

namespace GalreVik.Domain.Customers;

/// <summary>
/// One delivery assignment for one order. Drivers can carry several at once — a platform bag of several
/// restaurant orders — so assignment, dispatch and completion are tracked per order, never per driver.
/// </summary>
public sealed class Delivery : Entity
{
    public Guid OrderId { get; set; }
    public string OrderNumber { get; set; } = "";
    public Guid? CustomerId { get; set; }
    public string CustomerName { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Address { get; set; } = "";
    /// <summary>
    /// The driver fields stay null until a driver is set, and DriverName is a stored copy rather
    /// than a lookup.
    /// </summary>
    public Guid? DriverId { get; set; }
    public string? DriverName { get; set; }
    public decimal Fee { get; set; }
    public DeliveryStatus Status { get; set; }
    public string? Notes { get; set; }
    public DateOnly BusinessDate { get; set; }
    /// <summary>
    /// Each stage time is nullable and set separately; nothing here ties these times to Status.
    /// </summary>
    public DateTime? AssignedAt { get; set; }
    public DateTime? DispatchedAt { get; set; }
    public DateTime? DeliveredAt { get; set; }
    public DateTime? CancelledAt { get; set; }
    /// <summary>What the driver was handed to collect from the customer (0 when prepaid online).</summary>
    public decimal AmountToCollect { get; set; }
    /// <summary>
    /// History uses the OrderEvent type from the Orders namespace.
    /// </summary>
    public List<OrderEvent> History { get; set; } = new();
}
