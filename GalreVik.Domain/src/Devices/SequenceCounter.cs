/*
 * Stores, under Key, the last number issued in a series and an optional last hash.
 */
using GalreVik.Domain.Common;

namespace GalreVik.Domain.Devices;

/// <summary>A named number series (invoice, journal, shift, …).</summary>
public sealed class SequenceCounter : Entity
{
    public string Key { get; set; } = "";
    public long LastValue { get; set; }
    public string? LastHash { get; set; }
}
