/*
 * Holds a driver's name, phone, optional vehicle number and an optional UserId link.
 */
using GalreVik.Domain.Common;

namespace GalreVik.Domain.Customers;

public sealed class Driver : Entity, IActivatable
{
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
    public string? VehicleNumber { get; set; }
    public Guid? UserId { get; set; }
    public bool IsActive { get; set; } = true;
}
