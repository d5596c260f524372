/*
 * Records one stretch of duty of a user, from clock-in to clock-out, with the method used for
 * each and the business date. The record stays open while ClockOut is null.
 */
using GalreVik.Domain.Common;
using GalreVik.Domain.Security;

namespace GalreVik.Domain.Staff;

public sealed class AttendanceRecord : Entity
{
    public Guid UserId { get; set; }
    public string UserName { get; set; } = "";
    public string FullName { get; set; } = "";
    public string? FullNameAr { get; set; }
    public DateTime ClockIn { get; set; }
    public DateTime? ClockOut { get; set; }
    public AuthMethod ClockInMethod { get; set; }
    public AuthMethod? ClockOutMethod { get; set; }
    public DateOnly BusinessDate { get; set; }

    public bool IsOpen => ClockOut == null;

    public string DisplayName(bool arabic) => FullName.Pick(FullNameAr, arabic);

    /// <summary>Hours from clock-in to clock-out, or to <paramref name="now"/> while open, to two decimals.</summary>
    public decimal HoursWorked(DateTime now) => Math.Round((decimal)((ClockOut ?? now) - ClockIn).TotalHours, 2);
}
