/*
 * Loads one embedded translation table into a map from key to strings, where each array holds one
 * string per entry of Languages, in the same order. T looks a key up at the active language's
 * index. F, MaybeKey, Enum, OrderNote and Name build on T for formatted text, values that may be
 * keys, enum labels, encoded order notes and bilingual names. Apply copies the active column into
 * a fresh ResourceDictionary, swaps it into the application's merged dictionaries, sets direction
 * and text language on every open window, then raises LanguageChanged. Instance is created once
 * and loads the table in its constructor.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;
using GalreVik.Application.Printing;
using GalreVik.Domain.Common;

namespace GalreVik.App.Infrastructure;

/// <summary>
/// Localization — the WPF side of I19 (se-01 rule 1, se-05 §6). Every screen asks this
/// service for text, for a direction and for the language's date and number format; none
/// of the three is taken from the machine or the operating system (I19's last clause).
///
/// <para>The language is a first-class switch (cccs2): keys ship in the two languages the
/// program works in, and a language added later changes no call site.</para>
///
/// <para>Resources are a translation table: <c>Localization/Strings.txt</c> holds every key in
/// every language, a missing key is the key itself in every language, and the switch
/// rebinds a merged <see cref="ResourceDictionary"/> — so the visible screen changes
/// language without a restart.</para>
/// </summary>
public sealed class Loc : GalreVik.Application.Printing.IUiLanguage
{
    /// <summary>The one translation table — <c>Localization/Strings.txt</c>, embedded.</summary>
    private readonly Dictionary<string, string[]> _strings = new(StringComparer.Ordinal);

    /// <summary>Every key and its per-language strings.</summary>
    public IReadOnlyDictionary<string, string[]> All => _strings;

    /// <summary>The languages this program ships (cccs2: English, Arabic — one switch, both
    /// directions).</summary>
    public static readonly string[] Languages = ["en", "ar"];

    /// <summary>The shipped instance. Static so a page view model can read text without
    /// constructor injection — every window uses this one.</summary>
    public static Loc Instance { get; } = new();

    /// <summary>The flow direction of the active language — bound to the shell's root
    /// elements so a right-to-left language mirrors the flow instead of widening gaps by
    /// hand (se-05 §3.1).</summary>
    public FlowDirection FlowDirection => IsArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    /// <summary>The active language (cccs2's switch, "en"/"ar"). Arabic until the user
    /// chooses otherwise.</summary>
    public string Language { get; private set; } = "ar";

    /// <summary>Whether the active language reads right to left.</summary>
    public bool IsArabic => Language == "ar";

    /// <summary>The dates' and numbers' language as a <see cref="XmlLanguage"/> — Latin
    /// digits, grouping in thousands — independent of the operating system (I19).</summary>
    public static XmlLanguage TextLanguage { get; } = XmlLanguage.GetLanguage("en-GB");

    /// <summary>The text's culture — English or a Kuwait Arabic culture, so a spell checker
    /// (inside a text box) picks the right dictionary (se-05 §3.4).</summary>
    public CultureInfo Culture
        => CultureInfo.GetCultureInfo(IsArabic ? "ar-KW" : "en-GB");

    /// <summary>Raised after the whole table rebinds, so a page rebuilds the text it cached
    /// at construction (se-05 §6.2).</summary>
    public event EventHandler? LanguageChanged;

    /// <summary>Switches the language (se-05 §6.2, cccs2). Rebinds the running tree through a
    /// merged <see cref="ResourceDictionary"/> — markup rebinds itself; a page rebuilds its
    /// cached text on <see cref="LanguageChanged"/> — and sets the flow direction on every
    /// open window. Unknown codes fall back to Arabic.</summary>
    public void Apply(string language)
    {
        // An unknown or null code becomes "ar". The index is then 0 for English or 1 for Arabic,
        // the column every value array is read at.
        var code = Languages.Contains(language) ? language : "ar";
        var index = Array.IndexOf(Languages, code);

        var dictionary = new ResourceDictionary();
        // Parse keeps exactly Languages.Length values per key, so values[index] is always in
        // range.
        foreach ((string key, string[] values) in _strings) dictionary[key] = values[index];

        System.Windows.Application app = System.Windows.Application.Current;
        // The previous dictionary is removed by reference, so exactly one translation dictionary
        // stays merged however often Apply runs.
        if (_current is not null) app.Resources.MergedDictionaries.Remove(_current);
        app.Resources.MergedDictionaries.Add(dictionary);
        _current = dictionary;
        app.Resources["AppFlowDirection"] = code == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        // Before any page rebuilds its text — a rebuild reads it (se-05 §6.2).
        bool changed = Language != code;
        // Culture reads IsArabic, which reads Language, so this assignment must come before the
        // next line or the UI culture would follow the old language.
        Language = code;
        CultureInfo.DefaultThreadCurrentUICulture = Culture;

        foreach (Window window in app.Windows)
        {
            window.FlowDirection = FlowDirection;
            window.Language = TextLanguage;
        }

        // Applying the language already active, such as the default Arabic at startup, rebuilds
        // the resources but raises no event.
        if (changed) LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    private ResourceDictionary? _current;

    private Loc()
    {
        Load();
    }

    /// <summary>Resolves one key, in the active language (a missing key is the key itself).</summary>
    public string T(string key) => _strings.TryGetValue(key, out var values) ? values[Array.IndexOf(Languages, Language)] : key;

    /// <summary>Whether a key is defined — <see cref="UiServices.ErrorText"/> uses this to decide
    /// whether an exception's message is a key (use its translation) or raw database text
    /// (show it as-is).</summary>
    public bool Has(string key) => _strings.ContainsKey(key);

    /// <summary>Like <see cref="T"/>, but formats <c>{0}</c>-style placeholders — numbers take
    /// the program's digits and grouping (I19). A format the key does not fit returns the
    /// text as-is rather than throwing.</summary>
    public string F(string key, params object[] args)
    {
        var text = T(key);
        try
        {
            // Decimals go through Fmt.Number, so 2.50m shows as 2.5. Every other argument is
            // formatted with the invariant culture.
            return string.Format(CultureInfo.InvariantCulture, text,
                args.Select(a => a is decimal d ? Fmt.Number(d) : a).ToArray());
        }
        catch (FormatException)
        {
            // A placeholder index beyond the arguments, or a stray brace, throws FormatException,
            // and the unformatted text is shown instead. A missing key formats the key itself.
            return text;
        }
    }

    /// <summary>
    /// A value that may be a translation key (an <see cref="Option"/>'s text, an
    /// <see cref="ActivityEntry"/>'s message): resolved when it is one, shown as-is when it is
    /// not. Null shows as empty text.
    /// </summary>
    public string MaybeKey(string? value)
    {
        return value is not null && _strings.ContainsKey(value) ? T(value) : value ?? "";
    }

    /// <summary>An enum's display text — <c>Enum.{TypeName}.{Value}</c> (se-05 rule 7), so
    /// adding an enum value without its translations shows the key itself.</summary>
    public string Enum<TEnum>(TEnum value) where TEnum : struct, System.Enum
    {
        // A value with no name, such as a cast number outside the enum, prints as digits. The key
        // then has no entry and shows as itself.
        return T($"Enum.{typeof(TEnum).Name}.{value}");
    }

    /// <summary>A name from its English and Arabic forms, by the active language — the
    /// language's rule, kept here so no screen writes it (<see cref="BilingualExtensions.Pick"/>).</summary>
    public string Name(string? en, string? ar) => BilingualExtensions.Pick(en, ar, IsArabic);

    /// <summary>
    /// An order note. A note that starts with <c>@</c> names a key under <c>OrderNote.</c>
    /// followed by <c>|</c>-separated arguments — <c>~en~ar</c> picks the form in the active
    /// language, <c>#Type.Value</c> is an enum's text, <c>$amount</c> is money — and is shown
    /// in the active language. Any other note is shown as-is.
    /// </summary>
    public string OrderNote(string? note)
    {
        if (string.IsNullOrEmpty(note) || note[0] != '@') return note ?? "";

        string[] parts = note[1..].Split('|');
        var args = parts.Skip(1).Select(a =>
        {
            if (a.Length == 0) return "";
            // cut is the position of the second tilde, so ~Card~X gives Card in English and X in
            // Arabic. Without a second tilde, cut is -1 and the argument falls through to the
            // checks below.
            int cut = a[0] == '~' ? a.IndexOf('~', 1) : -1;
            if (cut > 0) return IsArabic ? a[(cut + 1)..] : a[1..cut];
            if (a[0] == '#') return T("Enum." + a[1..]);
            // The amount after $ is parsed with the invariant culture, so $12.5 becomes
            // Fmt.Money(12.5). Text that does not parse passes on unchanged, dollar sign included.
            return a[0] == '$' && decimal.TryParse(a[1..], System.Globalization.NumberStyles.Number,
                CultureInfo.InvariantCulture, out decimal money) ? Fmt.Money(money) : a;
        }).ToArray();
        // Trace: @Paid|~Card~X|#Method.Card|$12.5 formats key OrderNote.Paid with Card or X, the
        // text of Enum.Method.Card, and the money string. Every argument is already a string, so
        // F's decimal handling leaves it alone.
        return F("OrderNote." + parts[0], args);
    }

    /// <summary>Reads the translation table shipped inside the assembly.</summary>
    /// <exception cref="InvalidOperationException">The table is not in the assembly.</exception>
    private void Load()
    {
        using Stream stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("GalreVik.App.Localization.Strings.txt")
            ?? throw new InvalidOperationException("Strings.txt missing");
        using var reader = new StreamReader(stream);
        // A key repeated in the table keeps the values from its last line.
        foreach ((string key, string[] values) in Parse(reader.ReadToEnd()))
            _strings[key] = values;
    }

    /// <summary>
    /// A table is lines of <c>key | en | ar</c>, one per key. Blank lines, lines starting with
    /// <c>#</c> and lines with too few values are skipped. <c>\n</c> inside a value becomes a
    /// line break.
    /// </summary>
    public static IEnumerable<(string Key, string[] Values)> Parse(string text)
    {
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.TrimEnd('\r');
            // A # marks a comment only when it opens the line, after any leading spaces.
            if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith('#')) continue;

            // The separator includes the spaces, so a bare | inside a value does not split it,
            // while " | " always does.
            string[] parts = line.Split(" | ");
            if (parts.Length < 1 + Languages.Length) continue;
            // The key is trimmed and extra columns are dropped by Take, so every stored array has
            // exactly Languages.Length entries.
            yield return (parts[0].Trim(), parts.Skip(1).Take(Languages.Length)
                .Select(p => p.Trim().Replace("\\n", "\n")).ToArray());
        }
    }
}
