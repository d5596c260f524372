/*
 * Turns a stored license, the machine code, today's date and the last-seen mark into a status
 * verdict. Evaluate checks in a fixed order: no key, wrong machine, rolled-back clock, not yet
 * started, then days to expiry and grace. WithTrial afterwards swaps a Missing verdict for the
 * first-run trial's outcome. CanSell lets the register work only in the trial, active, expiring
 * and grace states.
 */
namespace GalreVik.Infrastructure.Licensing;

/// <summary>Outcome of evaluating the license on this machine, on this day.</summary>
/// <param name="Status">Overall verdict.</param>
/// <param name="License">The key's content, when one was read (for display and diagnosis).</param>
/// <param name="DaysLeft">Subscription days remaining while Valid, or grace days while in Grace.</param>
public sealed record LicenseState(LicenseStatus Status, LicenseData? License, int DaysLeft)
{
    /// <summary>Whether the register may be used (sell, print, create data).</summary>
    public bool CanSell => Status is LicenseStatus.Trial or LicenseStatus.Valid or LicenseStatus.Expiring or LicenseStatus.Grace;
}

/// <summary>Thresholds that turn a raw key + clock reading into a <see cref="LicenseState"/>.</summary>
public static class LicenseRules
{
    /// <summary>Days before expiry at which an active license is reported as expiring.</summary>
    public const int WarnDays = 30;

    /// <summary>Days of grace after expiry, before locking.</summary>
    public const int GraceDays = 7;

    /// <summary>Whether the key never expires (its end date is <see cref="DateOnly.MaxValue"/>).</summary>
    public static bool IsLifetime(LicenseData license) => license.EndsOn == DateOnly.MaxValue;

    /// <summary>Applies the no-key state onto the engine's first-run trial: in-trial is <c>Trial</c>, a rolled-back clock stays a clock rollback, otherwise <c>TrialEnded</c>. A key always wins elsewhere.</summary>
    public static LicenseState WithTrial(LicenseState state, TrialStatus trial)
    {
        // Any verdict other than Missing passes through unchanged, including Invalid for a key
        // that was present but not read.
        if (state.Status != LicenseStatus.Missing)
            return state;
        if (!trial.Expired)
            return new LicenseState(LicenseStatus.Trial, null, trial.DaysLeft);
        // A trial that has run out and a rolled-back clock are different conditions:
        // the latter needs a key today, not just a few calendar days.
        return new LicenseState(trial.Reason == "clock" ? LicenseStatus.ClockBack : LicenseStatus.TrialEnded, null, 0);
    }

    /// <summary>Verdict for the key read from disk (if any) on <paramref name="today"/>.</summary>
    public static LicenseState Evaluate(LicenseData? license, bool hasKey, string machineCode, DateOnly today, DateOnly? lastSeen)
    {
        if (license is null)
            return new LicenseState(hasKey ? LicenseStatus.Invalid : LicenseStatus.Missing, null, 0);
        // Both sides are normalized, so a key whose code was entered with dashes or lowercase
        // still matches.
        if (MachineCode.Normalize(license.MachineCode) != MachineCode.Normalize(machineCode))
            return new LicenseState(LicenseStatus.WrongMachine, license, 0);
        // One day of slack covers time-zone and DST shifts.
        if (lastSeen is { } seen && today < seen.AddDays(-1))
            return new LicenseState(LicenseStatus.ClockBack, license, 0);
        if (today < license.StartsOn)
            return new LicenseState(LicenseStatus.NotStarted, license, 0);
        // Example: EndsOn day 100 and today 70 give 30 days left, reported as Expiring, while
        // today 69 gives 31 and Valid. A lifetime key always returns here, so the grace
        // arithmetic below never adds days to DateOnly.MaxValue.
        var daysLeft = license.EndsOn.DayNumber - today.DayNumber;
        if (daysLeft >= 0)
            return new LicenseState(daysLeft <= WarnDays ? LicenseStatus.Expiring : LicenseStatus.Valid, license, daysLeft);
        // Example: with EndsOn day 100, today 103 gives graceLeft 107 − 103 = 4 (Grace). Today 107
        // is still Grace with 0 days, and today 108 is Expired.
        var graceLeft = license.EndsOn.AddDays(GraceDays).DayNumber - today.DayNumber;
        return graceLeft < 0
            ? new LicenseState(LicenseStatus.Expired, license, 0)
            : new LicenseState(LicenseStatus.Grace, license, graceLeft);
    }
}
