/*
 * Receipt and kitchen-ticket layout: languages (Interface follows the screen's language), optional
 * header lines, footer, which details print, copies and font scale. Every detail prints by
 * default; each still prints only when there is something to show.
 */
namespace GalreVik.Domain.Settings;

public sealed class ReceiptSettings : ISettingsSection
{
    public ReceiptLanguage Language { get; set; } = ReceiptLanguage.Interface;
    public ReceiptLanguage KitchenLanguage { get; set; } = ReceiptLanguage.Interface;
    public string? HeaderEn { get; set; }
    public string? HeaderAr { get; set; }
    public string FooterEn { get; set; } = "";
    public string FooterAr { get; set; } = "";
    public bool ShowLogo { get; set; } = true;
    public bool ShowAddress { get; set; } = true;
    public bool ShowPhone { get; set; } = true;
    /// <summary>Prints only while tax is enabled.</summary>
    public bool ShowTaxNumber { get; set; } = true;
    public bool ShowCashier { get; set; } = true;
    public bool ShowTable { get; set; } = true;
    public bool ShowQueueNumber { get; set; } = true;
    public bool ShowModifiers { get; set; } = true;
    /// <summary>1–5.</summary>
    public int Copies { get; set; } = 1;
    /// <summary>0.7–1.6.</summary>
    public double FontScale { get; set; } = 1.0;
}
