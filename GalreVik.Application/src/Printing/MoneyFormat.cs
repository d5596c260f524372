/*
 * Formats amounts in invariant culture with a clamped decimal count and adds the configured
 * currency symbol on the chosen side. PrintLanguage decides how each label and entity name is
 * rendered. Builders create one PrintLanguage per document and pass it, with the ReceiptContext
 * settings, through every block.
 */
using System.Globalization;
using GalreVik.Domain.Common;
using GalreVik.Domain.Settings;

namespace GalreVik.Application.Printing;

/// <summary>
/// Receipt money formatting with the configured currency.
/// </summary>
public static class MoneyFormat
{
    /// <summary>
    /// Decimals are clamped to 0–4 before building the "N" format, so 7 acts as 4 and -1 as 0, and
    /// thousands get comma separators.
    /// </summary>
    public static string Amount(decimal value, int decimals)
        => value.ToString("N" + Math.Clamp(decimals, 0, 4), CultureInfo.InvariantCulture);

    public static string WithSymbol(decimal value, CurrencySettings currency, bool arabic)
    {
        string amount = Amount(value, currency.Decimals);
        string symbol = arabic ? currency.SymbolAr : currency.SymbolEn;
        if (string.IsNullOrWhiteSpace(symbol))
        {
            // With a blank symbol, only the bare amount is returned, with no padding space.
            return amount;
        }
        // Suffix gives "3.500 SYM", and any other position gives "SYM 3.500".
        return currency.SymbolPosition == SymbolPosition.After ? $"{amount} {symbol}" : $"{symbol} {amount}";
    }
}

/// <summary>Language selection for a document: Arabic, English or both.</summary>
public sealed class PrintLanguage
{
    public PrintLanguage(ReceiptLanguage mode, bool interfaceArabic)
    {
        // Bilingual leaves Arabic false, so RightToLeft is true only for Arabic-only documents.
        Arabic = mode is ReceiptLanguage.Arabic || (mode is ReceiptLanguage.Interface && interfaceArabic);
        Both = mode is ReceiptLanguage.Both;
    }

    public bool Arabic { get; }
    public bool Both { get; }
    public bool RightToLeft => Arabic && !Both;
    /// <summary>
    /// Bilingual labels join both texts: T("Date","التاريخ") gives "Date / التاريخ". Name skips the
    /// Arabic side when it is blank or equal to the English, and shows Arabic alone when English is
    /// blank. Single-language modes defer to BilingualExtensions.Pick.
    /// </summary>
    public string T(string en, string ar) => Both ? en + " / " + ar : (Arabic ? ar : en);

    /// <summary>Name of a bilingual entity; in bilingual mode both languages are shown.</summary>
    public string Name(string? en, string? ar)
        => Both
            ? (!string.IsNullOrWhiteSpace(ar) && ar != en ? (string.IsNullOrWhiteSpace(en) ? ar : en + " / " + ar) : en ?? "")
            : (Arabic ? BilingualExtensions.Pick(en, ar, true) : BilingualExtensions.Pick(en, ar, false));
}

/// <summary>Everything a document builder needs besides the document-specific data.</summary>
public sealed class ReceiptContext
{
    public required RestaurantProfile Profile { get; init; }
    public required ReceiptSettings Receipt { get; init; }
    public required CurrencySettings Currency { get; init; }
    public required TaxSettings Tax { get; init; }
    public required bool InterfaceArabic { get; init; }
    public byte[]? Logo { get; init; }
    public string? TerminalName { get; init; }
    public DateTime PrintedAt { get; init; }
    /// <summary>
    /// Paper width defaults to 80 mm, and the header logo size is derived from it.
    /// </summary>
    public int WidthMm { get; init; } = 80;
}
