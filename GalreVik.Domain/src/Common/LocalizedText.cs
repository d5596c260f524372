/*
 * Chooses an English or Arabic display name from a pair, and defines a code-keyed bilingual text
 * value.
 */
namespace GalreVik.Domain.Common;

public static class BilingualExtensions
{
    /// <summary>The name for the active UI language, falling back to the other language when it is empty.</summary>
    public static string Display(this IBilingualName item, bool arabic) => Pick(item.NameEn, item.NameAr, arabic);

    /// <summary>
    /// Whitespace-only counts as empty. Pick("Tea", " ", true) returns "Tea", and if the preferred
    /// value is blank and the fallback is null, the result is "".
    /// </summary>
    public static string Pick(this string? en, string? ar, bool arabic) => arabic ? (string.IsNullOrWhiteSpace(ar) ? (en ?? "") : ar!)
                                                                             : (string.IsNullOrWhiteSpace(en) ? (ar ?? "") : en!);
}

/// <summary>A status/reason/category value stored once bilingually and referenced by code.</summary>
public sealed class LocalText : IBilingualName
{
    public string Code { get; set; } = "";
    public string NameEn { get; set; } = "";
    public string NameAr { get; set; } = "";
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// The parameterless constructor allows creation through object initialisers.
    /// </summary>
    public LocalText() { }
    public LocalText(string code, string en, string ar) { Code = code; NameEn = en; NameAr = ar; }
}
