/*
 * Pairs an order with the IDs of the kitchen tickets raised for it.
 */
using GalreVik.Domain.Orders;

namespace GalreVik.Application.Orders;

public sealed record KitchenResult(Order Order, IReadOnlyList<Guid> TicketIds);
