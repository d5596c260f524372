/*
 * Issuing a number is tied to the caller's transaction, so the counter bump commits or rolls back
 * together with the document that uses it. NextAsync yields formatted text, NextValueAsync the raw
 * counter, and Format applies a sequence's format to any value.
 */
using GalreVik.Application.Abstractions;

namespace GalreVik.Application.Common;

/// <summary>
/// Named sequences drive invoice/receipt/order/invoice numbering (spec §13.3,
/// §13.8, §33.F). Numbers are issued atomically via <see cref="SequenceCounter"/>
/// so they survive restarts and never collide.
/// </summary>
public interface INumberingService
{
    /// <summary>Returns the next formatted number for <paramref name="sequence"/>, bumping the counter inside the caller's transaction.</summary>
    Task<string> NextAsync(IDataTransaction tx, string sequence);

    /// <summary>Like <see cref="NextAsync"/> but returns the raw number. Used for document numbers that carry their own prefix (invoices keep the configured one).</summary>
    Task<long> NextValueAsync(IDataTransaction tx, string counterKey);

    string Format(string sequence, long value);
}
