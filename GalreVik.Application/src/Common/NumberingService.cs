/*
 * Numbers from SequenceCounter rows kept under the counter's key, read and raised inside the
 * caller's transaction so a rollback gives the number back, and written with the sequence's prefix
 * and padding from NumberingSettings. The "audit" row belongs to the audit chain, which keeps it
 * itself.
 */
using System.Globalization;
using GalreVik.Application.Abstractions;
using GalreVik.Domain.Devices;
using GalreVik.Domain.Settings;

namespace GalreVik.Application.Common;

public sealed class NumberingService(ISettingsService settings) : INumberingService
{
    public async Task<string> NextAsync(IDataTransaction tx, string sequence) => Format(sequence, await NextValueAsync(tx, sequence));

    /// <summary>The first number of a key is 1.</summary>
    public async Task<long> NextValueAsync(IDataTransaction tx, string counterKey)
    {
        var counter = await tx.FirstOrDefaultAsync<SequenceCounter>(c => c.Key == counterKey);
        var isNew = counter is null;
        counter ??= new SequenceCounter { Key = counterKey };
        counter.LastValue++;
        if (isNew) tx.Insert(counter); else tx.Update(counter);
        return counter.LastValue;
    }

    /// <summary>Prefix + the value padded with zeros to Padding digits ("ORD-000042"); a sequence without a format is the bare value.</summary>
    public string Format(string sequence, long value)
    {
        var text = value.ToString(CultureInfo.InvariantCulture);
        return settings.Current<NumberingSettings>().Formats.TryGetValue(sequence, out var f) ? f.Prefix + text.PadLeft(f.Padding, '0') : text;
    }
}
