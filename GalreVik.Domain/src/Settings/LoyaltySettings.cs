/*
 * The loyalty programme: off by default, with the earning rate and point value unset (0) until
 * configured. Points are earned per currency unit paid, are worth PointValue each when redeemed,
 * and may pay at most MaxRedeemPercent of a bill.
 */
namespace GalreVik.Domain.Settings;

public sealed class LoyaltySettings : ISettingsSection
{
    public bool Enabled { get; set; }
    /// <summary>0 or less earns nothing.</summary>
    public decimal PointsPerCurrencyUnit { get; set; }
    /// <summary>Money value of one point.</summary>
    public decimal PointValue { get; set; }
    public int MinRedeemPoints { get; set; }
    /// <summary>0–100.</summary>
    public decimal MaxRedeemPercent { get; set; } = 100;
}
