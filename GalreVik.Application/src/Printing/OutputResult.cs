/*
 * Reports the outcome of sending one document to one output, built from a hardware result, as a
 * skipped success, or as a not-configured failure carrying an error key.
 */
using GalreVik.Application.Hardware;

namespace GalreVik.Application.Printing;

/// <summary>Outcome of handing one document to one output.</summary>
public sealed record OutputResult(
    bool Success,
    bool Simulated,
    string? ErrorKey,
    string? Detail,
    bool Skipped = false)
{
    public static OutputResult From(HardwareResult r)
        => new(r.Success, r.Simulated, r.ErrorKey, r.Detail);

    public static readonly OutputResult None = new(true, false, null, null, Skipped: true);

    public static OutputResult NotConfigured(string key) => new(false, false, key, null);
}
