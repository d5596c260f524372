/*
 * Builds the language-neutral notes stored in OrderEvent.Note, which the screen renders in the
 * active language. A note is "@" and a key, then "|" before each argument. An argument "~en~ar"
 * is a bilingual name, "#Type.Value" an enum value, "$12.5" a money amount in the invariant
 * culture, and anything else is shown as it is.
 */
using System.Globalization;

namespace GalreVik.Domain.Orders;

public static class OrderNote
{
    /// <summary>A null argument becomes an empty one, e.g. Of("Voided", "2", null) gives "@Voided|2|".</summary>
    public static string Of(string key, params string?[] args)
        => "@" + key + string.Concat(args.Select(a => "|" + a));

    public static string Money(decimal amount) => "$" + amount.ToString(CultureInfo.InvariantCulture);

    /// <summary>Invariant number text, e.g. "2" or "1.5".</summary>
    public static string Qty(decimal quantity) => quantity.ToString("0.###", CultureInfo.InvariantCulture);

    public static string Name(string? en, string? ar) => "~" + en + "~" + ar;

    public static string Enum<TEnum>(TEnum value) where TEnum : struct, System.Enum => "#" + typeof(TEnum).Name + "." + value;
}
