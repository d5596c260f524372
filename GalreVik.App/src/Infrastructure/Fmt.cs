/*
 * Writes money, numbers, quantities, dates, times and percentages with the invariant culture and
 * fixed patterns, so output never follows the machine's culture. Money goes through MoneyFormat
 * using the decimals of the process-wide Currency setting, which any caller may replace.
 * MoneySymbol also asks Loc.Instance for the active language to place the symbol. TryParseDecimal
 * works the other way for typed input, mapping the two Arabic digit ranges to Latin before
 * parsing.
 */
using System.Globalization;
using GalreVik.Application.Printing;
using GalreVik.Domain.Settings;

namespace GalreVik.App.Infrastructure;

/// <summary>
/// The one way amounts, quantities and dates are written (I19): Latin digits and a fixed
/// pattern in both languages, never the machine's culture.
/// </summary>
public static class Fmt
{
    /// <summary>The currency amounts are shown in — its decimals and symbol.</summary>
    public static CurrencySettings Currency { get; set; } = new();

    /// <summary>An amount with the currency's decimals.</summary>
    public static string Money(decimal value) => MoneyFormat.Amount(value, Currency.Decimals);

    /// <summary>An amount with the currency's symbol, placed for the active language.</summary>
    public static string MoneySymbol(decimal value) => MoneyFormat.WithSymbol(value, Currency, Loc.Instance.IsArabic);

    /// <summary>A number — whole numbers without decimals, others with up to three.</summary>
    public static string Number(decimal value)
        => value.ToString(value == Math.Floor(value) ? "0" : "0.###", CultureInfo.InvariantCulture);

    /// <summary>A quantity, with up to three decimals.</summary>
    public static string Qty(decimal value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>A date, as <c>yyyy-MM-dd</c>.</summary>
    public static string Date(DateOnly value) => value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>A date, as <c>yyyy-MM-dd</c>.</summary>
    public static string Date(System.DateTime value) => value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>A date and time, as <c>yyyy-MM-dd HH:mm</c>.</summary>
    public static string DateTime(System.DateTime value) => value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    /// <summary>A time of day, as <c>HH:mm</c>.</summary>
    public static string Time(System.DateTime value) => value.ToString("HH:mm", CultureInfo.InvariantCulture);

    /// <summary>A percentage, with up to two decimals.</summary>
    public static string Percent(decimal value) => value.ToString("0.##", CultureInfo.InvariantCulture) + "%";

    /// <summary>Reads a typed number in Latin, Arabic-Indic or Eastern Arabic-Indic digits; the
    /// Arabic decimal separator and a comma both read as the decimal point.</summary>
    public static bool TryParseDecimal(string? text, out decimal value)
    {
        value = default;
        // Null, empty or blank text fails before any parsing.
        if (string.IsNullOrWhiteSpace(text)) return false;

        var latin = new string(text.Trim().Select(c => c switch
        {
            >= '\u0660' and <= '\u0669' => (char)('0' + (c - '\u0660')),
            >= '\u06F0' and <= '\u06F9' => (char)('0' + (c - '\u06F0')),
            '\u066B' or ',' => '.',
            _ => c,
        }).ToArray());
        // Parsing uses the invariant culture, so '.' is the decimal point. On failure, TryParse
        // leaves value at zero and the method returns false.
        return decimal.TryParse(latin, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
    }
}
