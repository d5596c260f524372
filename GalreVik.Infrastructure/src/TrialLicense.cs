/*
 * Decides whether a fourteen-day evaluation is active, ended or compromised, and records each run
 * in signed first|last strings. CheckAndRecord reads every slot, passes the values to Evaluate
 * with the current time and an optional file-creation witness, and writes the resulting seal back
 * to all slots. Evaluate merges the copies, keeping the earliest first and the latest last, and
 * rejects the clock if it is behind that last run. The end date is first use plus TrialDays, cut
 * back to the build-date cap when that comes sooner.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace GalreVik.Infrastructure;

/// <summary>
/// 14 days from first use — hardened against rewinding the machine clock.
///
/// First use (and every seal after it) is recorded in a SEALED sentinel:
///
///   1. HMAC-signed, so it cannot be forged — `first|last|mac`. Anything edited or mismatched
///      reports `tampered`.
///   2. Written to every slot returned by <see cref="SealedSlots"/>; the earliest `first` and the
///      latest `last` across all readable copies count.
///
/// Clock moved back → `clock`. Every run re-seals with the larger `last`, so turning the clock
/// back has nothing to match.
/// </summary>
public static class TrialLicense
{
    public const int TrialDays = 14;
    /// <summary>
    /// Default for hardLimitDays. A build made 40 days before first use ends at build+45, five days
    /// after first use rather than fourteen.
    /// </summary>
    public const int MaxDaysAfterBuild = 45;

    private const string StateName = "TrialState";
    private const string FileName = ".trial";

    /// <summary>
    /// A sealed sentinel value. Opaque by design: nobody gets to rewrite inside it.
    /// </summary>
    internal static string Seal(DateTime firstUtc, DateTime lastUtc)
    {
        // Ticks are written as plain integers, so the MAC covers exactly the text that TryOpen
        // later splits.
        var payload = $"{firstUtc.Ticks}|{lastUtc.Ticks}";
        return payload + "|" + Convert.ToBase64String(HMACSHA256.HashData(Key, Encoding.UTF8.GetBytes(payload)));
    }

    internal static bool TryOpen(string value, out DateTime firstUtc, out DateTime lastUtc)
    {
        firstUtc = lastUtc = default;
        // An extra '|' anywhere yields more than three parts and fails.
        var parts = value.Split('|');
        if (parts.Length != 3 ||
            !long.TryParse(parts[0], out var f) ||
            !long.TryParse(parts[1], out var l))
            return false;
        byte[] given;
        try { given = Convert.FromBase64String(parts[2]); }
        catch (FormatException) { return false; }
        // The MAC is recomputed over the stored text as written, not over re-formatted ticks, so
        // any change to the digits breaks the match.
        var expect = HMACSHA256.HashData(Key, Encoding.UTF8.GetBytes($"{parts[0]}|{parts[1]}"));

        // Ticks outside DateTime's range would make the constructor throw.
        if (!CryptographicOperations.FixedTimeEquals(given, expect)
            || f < DateTime.MinValue.Ticks || f > DateTime.MaxValue.Ticks
            || l < DateTime.MinValue.Ticks || l > DateTime.MaxValue.Ticks)
            return false;
        // A seal whose first is later than its last counts as invalid even with a correct MAC.
        if (f > l)   // refuse rather than guess
            return false;
        firstUtc = new DateTime(f, DateTimeKind.Utc);
        lastUtc = new DateTime(l, DateTimeKind.Utc);
        return true;
    }

    /// <summary>
    /// <paramref name="hardLimitDays"/> puts the build expiry into the same count; zero or less
    /// disables that cap. <paramref name="firstUseWitnessUtc"/> can only move first use earlier.
    /// </summary>
    public static TrialStatus Evaluate(IEnumerable<string> stored, DateTime nowUtc, DateTime buildUtc, out string? newState,
        int hardLimitDays = MaxDaysAfterBuild, DateTime? firstUseWitnessUtc = null)
    {
        newState = null;
        DateTime? earliestFirst = null, latestLast = null;
        // Null or blank entries are skipped, so empty slots look like no record. One unreadable
        // non-blank entry stops evaluation with no new state.
        foreach (var raw in stored)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var value = raw.Trim();
            if (!TryOpen(value, out var f, out var l))
                return new TrialStatus(true, 0, "tampered");
            if (earliestFirst is null || f < earliestFirst) earliestFirst = f;
            if (latestLast is null || l > latestLast) latestLast = l;
        }
        // With no stored copies, first use and last run both start now.
        var first = earliestFirst ?? nowUtc;
        // The witness can only make first use earlier, never later.
        if (firstUseWitnessUtc is { } witness && witness < first)
            first = witness;
        var last = latestLast ?? nowUtc;

        // The clock is behind the last recorded run, or before the build itself.
        if (nowUtc < last.AddHours(-2) || nowUtc < buildUtc.AddDays(-1))
            return new TrialStatus(true, 0, "clock");

        var firstUse = first;

        var end = firstUse.AddDays(TrialDays);
        // A hardLimitDays of zero or less skips the build cap.
        if (hardLimitDays > 0 && buildUtc.AddDays(hardLimitDays) < end)
            end = buildUtc.AddDays(hardLimitDays);
        // Reseals with the later of last and now, so the recorded last run never moves backward.
        // This happens even when the trial has ended.
        newState = Seal(firstUse, last > nowUtc ? last : nowUtc);
        // DaysLeft rounds up with a floor of 1. For example, 2.5 days remaining reports 3, and 0.1
        // days reports 1.
        return nowUtc >= end
            ? new TrialStatus(true, 0, "ended")
            : new TrialStatus(false, Math.Max(1, (int)Math.Ceiling((end - nowUtc).TotalDays)), "active");
    }

    public static TrialStatus CheckAndRecord(DateTime buildUtc, int hardLimitDays, string dataRoot)
    {
        var slots = SealedSlots.For(StateName, FileName, dataRoot);
        // DateTime.UtcNow is read once, so every comparison in Evaluate uses the same instant.
        var status = Evaluate(slots.Select(s => s.Read()), DateTime.UtcNow, buildUtc, out var newState, hardLimitDays, FirstUse(dataRoot));

        // Evaluate leaves newState null only on the tampered and clock paths.
        if (newState is null)
            return status;   // tampered or clock: do not write anything.
        foreach (var s in slots)
            s.Write(newState);
        return status;
    }

    /// <summary>
    /// Earliest creation time of the terminal id files under <paramref name="dataRoot"/>,
    /// or null when none exists.
    /// </summary>
    private static DateTime? FirstUse(string dataRoot)
    {
        DateTime? earliest = null;
        // A missing probe file is skipped, and any exception from one probe is ignored, so the
        // witness stays optional.
        foreach (var probe in new[]
                 {
                     Path.Combine(dataRoot, "Data", "terminal.id"),
                     Path.Combine(dataRoot, "Demo", "Data", "terminal.id"),
                 })
        {
            try
            {
                if (!File.Exists(probe)) continue;
                var created = File.GetCreationTimeUtc(probe);
                if (earliest is null || created < earliest) earliest = created;
            }
            catch (Exception) { /* advisory witness only */ }
        }
        return earliest;
    }

    // SHA256 of a phrase makes an HMAC key that is the same everywhere and on every OS.
    private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("TRIAL_SEAL_PHRASE_PLACEHOLDER"));
}

/// <summary>
/// Expired is true with DaysLeft 0 for "tampered", "clock" and "ended". "active" always carries at
/// least one day.
/// </summary>
public sealed record TrialStatus(bool Expired, int DaysLeft, string Reason);
