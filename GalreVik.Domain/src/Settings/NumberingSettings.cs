/*
 * How each number sequence is written: a prefix and the number of digits the counter is padded to,
 * keyed by the Sequences names. A new installation has one entry per sequence, each with a short
 * prefix of its own and six digits, so numbers of different documents never look alike. The
 * settings editor changes these entries but adds none.
 */
namespace GalreVik.Domain.Settings;

public sealed class NumberingSettings : ISettingsSection
{
    public Dictionary<string, SequenceFormat> Formats { get; set; } = new()
    {
        [Sequences.Order] = new("ORD-", 6),
        [Sequences.Refund] = new("RF-", 6),
        [Sequences.PurchaseOrder] = new("PO-", 6),
        [Sequences.GoodsReceipt] = new("GRN-", 6),
        [Sequences.PurchaseInvoice] = new("PI-", 6),
        [Sequences.PurchaseReturn] = new("PR-", 6),
        [Sequences.Expense] = new("EXP-", 6),
        [Sequences.Waste] = new("WST-", 6),
        [Sequences.Shift] = new("SH-", 6),
        [Sequences.Adjustment] = new("ADJ-", 6),
        [Sequences.DayClose] = new("EOD-", 6),
        [Sequences.Transfer] = new("TR-", 6),
        [Sequences.Audit] = new("AUD-", 6),
    };
}

/// <summary>Prefix (up to 12 characters) and digits (1–12) of one sequence's numbers.</summary>
public sealed record SequenceFormat(string Prefix, int Padding);
