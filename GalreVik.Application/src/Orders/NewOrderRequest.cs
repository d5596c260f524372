/*
 * Carries the values needed to open a new order, and TableIds starts as an empty list rather than
 * null.
 */
using GalreVik.Domain.Orders;

namespace GalreVik.Application.Orders;

public sealed class NewOrderRequest
{
    public OrderType Type { get; init; }
    public int Guests { get; init; }
    public Guid? CustomerId { get; init; }
    public Guid? WaiterId { get; init; }
    public List<Guid> TableIds { get; init; } = new();
}
