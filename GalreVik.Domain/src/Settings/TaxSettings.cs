/*
 * Sales tax: off by default at a rate of 0. Together with the currency settings these values make
 * the PricingRules that order totals are worked out with.
 */
namespace GalreVik.Domain.Settings;

public sealed class TaxSettings : ISettingsSection
{
    public bool Enabled { get; set; }
    /// <summary>Printed on receipts.</summary>
    public string NameEn { get; set; } = "VAT";
    public string NameAr { get; set; } = "ضريبة القيمة المضافة";
    /// <summary>Percent.</summary>
    public decimal DefaultRate { get; set; }
    public bool PricesIncludeTax { get; set; }
    public bool TaxServiceCharge { get; set; }
    public bool TaxDeliveryFee { get; set; }
}
