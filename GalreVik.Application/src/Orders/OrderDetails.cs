/*
 * Carries a partial update of an order, where a null field leaves that field as it is.
 */
using GalreVik.Domain.Orders;

namespace GalreVik.Application.Orders;

// Fields the Order Form lets you set. Null = unchanged; SetCustomer/SetWaiter let a
// null reassignment ("no waiter") be explicit.
public sealed class OrderDetails
{
    public OrderType? Type { get; init; }
    public int? Guests { get; init; }
    public string? Notes { get; init; }
    public bool SetCustomer { get; init; }
    /// <summary>
    /// Read together with SetCustomer, since a null here cannot by itself tell clearing apart from
    /// leaving unchanged.
    /// </summary>
    public Guid? CustomerId { get; init; }
    public bool SetWaiter { get; init; }
    /// <summary>
    /// Paired with SetWaiter in the same way.
    /// </summary>
    public Guid? WaiterId { get; init; }
    public decimal? DeliveryFee { get; init; }
    public int? Priority { get; init; }
}
