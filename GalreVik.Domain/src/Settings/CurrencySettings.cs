/*
 * The currency amounts are kept and shown in: code, symbols and their place, decimal places, the
 * cash rounding step, the notes and coins counted at shift close, and the quick-tender amounts.
 * The defaults are the Kuwaiti dinar with three decimals (fils), as the rest of the program
 * assumes, and no cash rounding.
 */
namespace GalreVik.Domain.Settings;

public sealed class CurrencySettings : ISettingsSection
{
    public string Code { get; set; } = "KWD";
    public string SymbolEn { get; set; } = "KD";
    public string SymbolAr { get; set; } = "د.ك";
    public SymbolPosition SymbolPosition { get; set; } = SymbolPosition.After;
    /// <summary>0–4.</summary>
    public int Decimals { get; set; } = 3;
    /// <summary>Step cash totals round to, e.g. 0.005; 0 means no cash rounding.</summary>
    public decimal CashRoundingStep { get; set; }
    /// <summary>Rows of the shift-close cash count, largest first.</summary>
    public List<decimal> Denominations { get; set; } = [];
    /// <summary>Quick-tender buttons of the payment dialog.</summary>
    public List<decimal> QuickCashAmounts { get; set; } = [1, 5, 10, 20];
}
