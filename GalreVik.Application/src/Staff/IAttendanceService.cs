using GalreVik.Domain.Security;
using GalreVik.Domain.Staff;

namespace GalreVik.Application.Staff;

/// <summary>
/// Clocking (DATABASE §4.15, §11.4): a card clock-in FIRST identifies the enabled user a paired &amp;
/// registered card maps to (DEVIATIONS §10), then works exactly like a clock-in with that user — the
/// PIN variant for an unregistered or unpaired card. Both return the shift now
/// ACTIVE ('started_at' set, open shift_assignment) or — for a timing rejection — the shift
/// untouched (still 'pending').
/// </summary>
public interface IAttendanceService
{
    /// <summary>Resolve a registered card (its paired user) and run the clock-in. An unregistered
    /// card or an unknown UID is a generic <c>NfcLoginRejected</c> denial.</summary>
    Task<AttendanceResult> ClockWithCardAsync(string uid, CancellationToken ct = default);

    /// <summary>PIN clock-in for a user with no registered card (or an unpaired terminal): the selected terminal assignment carries the role mapping.</summary>
    Task<AttendanceResult> ClockWithPinAsync(Guid userId, string pin, CancellationToken ct = default);
}
