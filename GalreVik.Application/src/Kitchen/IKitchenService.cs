/*
 * Declares the kitchen display board. Tickets are read for one station or for all stations, moved
 * one at a time through KitchenState values, or finished in bulk per order.
 */
using GalreVik.Domain.Kitchen;
using GalreVik.Domain.Orders;

namespace GalreVik.Application.Kitchen;

/// <summary>
/// KDS board operations. Ticket CREATION happens inside
/// <see cref="Orders.IOrderService.SendToKitchenAsync"/> (DEVIATIONS §10); this service reads the board
/// and moves tickets through their states.
/// </summary>
public interface IKitchenService
{
    /// <param name="stationId">null = every station (expediter view)</param>
    Task<List<KitchenTicket>> GetTicketsAsync(Guid? stationId, bool includeFinished, CancellationToken ct = default);
    /// <summary>
    /// Returns the ticket after its state has changed.
    /// </summary>
    Task<KitchenTicket> SetStatusAsync(Guid ticketId, KitchenState status, CancellationToken ct = default);

    /// <summary>Bulk "Ready" for an order's remaining active tickets (touch-friendly terminals).</summary>
    Task CompleteOrderAsync(Guid orderId, CancellationToken ct = default);
}
