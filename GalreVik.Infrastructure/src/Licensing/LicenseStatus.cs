/*
 * Enumerates licence check outcomes; an unset value defaults to Missing, the zero member.
 */
namespace GalreVik.Infrastructure.Licensing;

public enum LicenseStatus
{
    Missing,
    Invalid,
    WrongMachine,
    NotStarted,
    Valid,
    Expiring,
    Grace,
    Expired,
    ClockBack,
    Trial,
    TrialEnded,
}
