/*
 * Groups the search filters, where From and To are calendar dates with no time of day.
 */
using GalreVik.Domain.Orders;

namespace GalreVik.Application.Orders;

// Filters for the Orders Log. All optional.
public sealed class OrderQuery
{
    public DateOnly? From { get; init; }
    public DateOnly? To { get; init; }
    public string? Text { get; init; }
    public OrderStatus? Status { get; init; }
    public OrderType? Type { get; init; }
    public Guid? CashierId { get; init; }
    public Guid? CustomerId { get; init; }
    /// <summary>
    /// Defaults to 2000 when the caller does not set it.
    /// </summary>
    public int Max { get; init; } = 2000;
}
