/*
 * Provides decimal rounding helpers, a percentage helper and a proportional split whose parts
 * always add back to the total.
 */
namespace GalreVik.Domain.Common;

/// <summary>
/// Decimal-only arithmetic. Money never touches <c>double</c>/<c>float</c>, and rounding is always
/// half-away-from-zero so a refund of an odd fil reverses cleanly.
/// </summary>
public static class Money
{
    /// <summary>
    /// Decimals are clamped to 0–6, so −1 rounds to whole units and 10 rounds to six places. For
    /// example, 2.345 at 2 gives 2.35, and −2.345 gives −2.35.
    /// </summary>
    public static decimal Round(decimal value, int decimals) => Math.Round(value, Math.Clamp(decimals, 0, 6), MidpointRounding.AwayFromZero);

    /// <summary>
    /// A step of zero or less returns the value untouched. For example, 1.237 to a step of 0.005
    /// becomes 247.4, which rounds to 247, and 247 × 0.005 = 1.235.
    /// </summary>
    public static decimal RoundToStep(decimal value, decimal step)
        => step <= 0 ? value : Math.Round(value / step, 0, MidpointRounding.AwayFromZero) * step;

    /// <summary>
    /// Rounding happens once, after the multiply: 10% of 1.255 at 3 places is 0.1255, which rounds
    /// to 0.126.
    /// </summary>
    public static decimal Percent(decimal amount, decimal percent, int decimals) => Round(amount * percent / 100m, decimals);

    /// <summary>Split <paramref name="total"/> proportionally to <paramref name="weights"/>, distributing rounding dust to the largest share.</summary>
    public static decimal[] Allocate(decimal total, IReadOnlyList<decimal> weights, int decimals)
    {
        var result = new decimal[weights.Count];
        // Empty weights, a zero total, or weights that sum to zero all return zeros.
        if (weights.Count == 0 || total == 0) return result;
        var sum = weights.Sum();
        if (sum == 0) return result;

        decimal allocated = 0;
        for (var i = 0; i < weights.Count; i++)
        {
            result[i] = Round(total * weights[i] / sum, decimals);
            allocated += result[i];
        }
        // The dust goes to the first of the largest weights. For example, 1.000 split 1:1:1 at 3
        // places gives 0.333 each with dust 0.001, so the result is 0.334, 0.333, 0.333.
        var dust = total - allocated;
        if (dust != 0)
        {
            var largest = 0;
            for (var i = 1; i < weights.Count; i++) if (weights[i] > weights[largest]) largest = i;
            result[largest] += dust;
        }
        return result;
    }
}
