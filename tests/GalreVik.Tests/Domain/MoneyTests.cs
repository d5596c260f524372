/*
 * Money rounding: half away from zero, the decimals clamp, cash steps, percentages rounded once,
 * and proportional splits whose parts add back to the total.
 */
using GalreVik.Domain.Common;

namespace GalreVik.Tests.Domain;

public sealed class MoneyTests
{
    /// <summary>
    /// Midpoints go away from zero in both signs (2.345 → 2.35, −2.345 → −2.35); decimals of −1
    /// acts as 0, so 2.5 gives 3, and 10 is cut to six places, so 1.23456789 gives 1.234568.
    /// </summary>
    [Theory]
    [InlineData(2.345, 2, 2.35)]
    [InlineData(-2.345, 2, -2.35)]
    [InlineData(0.0005, 3, 0.001)]
    [InlineData(2.5, -1, 3)]
    [InlineData(1.23456789, 10, 1.234568)]
    public void Round_is_half_away_from_zero(decimal value, int decimals, decimal expected)
        => Assert.Equal(expected, Money.Round(value, decimals));

    /// <summary>
    /// 1.237 is 247.4 steps of 0.005, so 247 steps give 1.235; 1.2375 is exactly 247.5 steps and
    /// goes up to 1.240; a step of 0 returns the value unchanged.
    /// </summary>
    [Theory]
    [InlineData(1.237, 0.005, 1.235)]
    [InlineData(1.2375, 0.005, 1.240)]
    [InlineData(5.375, 0.050, 5.400)]
    [InlineData(1.237, 0, 1.237)]
    public void RoundToStep_moves_to_the_nearest_step(decimal value, decimal step, decimal expected)
        => Assert.Equal(expected, Money.RoundToStep(value, step));

    /// <summary>
    /// 10 % of 1.255 is 0.1255, which rounds half away to 0.126.
    /// </summary>
    [Fact]
    public void Percent_rounds_once_after_the_multiply()
        => Assert.Equal(0.126m, Money.Percent(1.255m, 10, 3));

    /// <summary>
    /// Three equal weights leave 0.001 over, and it goes to the first part; 0.500 over 3.69 and
    /// 1.05 gives 0.389 and the rest, 0.111.
    /// </summary>
    [Theory]
    [InlineData(1.000, new[] { 1.0, 1.0, 1.0 }, new[] { 0.334, 0.333, 0.333 })]
    [InlineData(0.500, new[] { 3.69, 1.05 }, new[] { 0.389, 0.111 })]
    [InlineData(1.000, new[] { 1.0, 2.0, 2.0 }, new[] { 0.200, 0.400, 0.400 })]
    [InlineData(0.010, new[] { 1.0, 1.0, 1.0 }, new[] { 0.004, 0.003, 0.003 })]
    [InlineData(1.000, new[] { 0.0, 0.0 }, new[] { 0.0, 0.0 })]
    public void Allocate_parts_add_back_to_the_total(decimal total, double[] weights, double[] expected)
    {
        var parts = Money.Allocate(total, weights.Select(w => (decimal)w).ToList(), 3);
        Assert.Equal(expected.Select(e => (decimal)e), parts);
        // With all weights zero the parts are zero and cannot add to the total, so the sum is
        // checked only when some weight is positive.
        if (weights.Sum() > 0) Assert.Equal(total, parts.Sum());
    }
}
