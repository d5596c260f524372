/*
 * Delivery dispatch: the board lists deliveries, and each change to driver, status or address,
 * phone and notes is a separate call that returns the updated delivery. Drivers are listed,
 * inactive ones only on request, and saved.
 */
using GalreVik.Domain.Customers;

namespace GalreVik.Application.Customers;

public interface IDeliveryService
{
    /// <summary>The dispatcher's board: open deliveries, oldest first (spec §18.2).</summary>
    Task<List<Delivery>> GetBoardAsync(bool includeFinished, CancellationToken ct = default);

    /// <summary>
    /// A null driverId passes no driver for the delivery.
    /// </summary>
    Task<Delivery> AssignDriverAsync(Guid deliveryId, Guid? driverId, CancellationToken ct = default);
    Task<Delivery> SetStatusAsync(Guid deliveryId, DeliveryStatus status, CancellationToken ct = default);
    Task<Delivery> UpdateDetailsAsync(Guid deliveryId, string? address, string? phone, string? notes, CancellationToken ct = default);

    Task<List<Driver>> GetDriversAsync(bool includeInactive = false, CancellationToken ct = default);
    Task<Driver> SaveDriverAsync(Driver driver, CancellationToken ct = default);
}
