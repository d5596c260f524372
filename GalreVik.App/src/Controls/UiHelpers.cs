/*
 * Attached properties and binding converters shared by the views. FocusAssist moves keyboard focus
 * and text selection into fields when they load or are first clicked. Chip only stores a tone name
 * and an orientation on an element, for bindings to read. The converters turn bound values into
 * visibility, brushes, colour strings, money text, product images, masked text and UI-language
 * names through Loc.Instance. Only BoolToVisibility, InverseBool and EqualsConverter convert back.
 * Brush lookups go to application resources, with gray as the last fallback.
 */
namespace GalreVik.App.Controls;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GalreVik.App.Infrastructure;
using GalreVik.Domain.Payments;

/// <summary>Attached focus helpers for views.</summary>
public static class FocusAssist
{
    /// <summary>Focuses the element once it has loaded; a TextBox also gets its text selected.</summary>
    public static readonly DependencyProperty FocusOnLoadProperty = DependencyProperty.RegisterAttached(
        "FocusOnLoad", typeof(bool), typeof(FocusAssist),
        new PropertyMetadata(false, (d, e) =>
        {
            // The handler is attached only when the value becomes true, and it runs on every
            // Loaded, so an element that is unloaded and loaded again takes focus again.
            if (d is FrameworkElement fe && e.NewValue is true)
                fe.Loaded += (_, _) => fe.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Queuing at Loaded priority lets the element finish loading before focus is
                    // set. Both calls are made so that logical focus and keyboard focus end on the
                    // element.
                    fe.Focus();
                    Keyboard.Focus(fe);
                    if (fe is TextBox tb) tb.SelectAll();
                }), DispatcherPriority.Loaded);
        }));
    public static void SetFocusOnLoad(DependencyObject d, bool value) => d.SetValue(FocusOnLoadProperty, value);
    public static bool GetFocusOnLoad(DependencyObject d) => (bool)d.GetValue(FocusOnLoadProperty);

    /// <summary>TextBox that selects its whole content when keyboard focus arrives (Tab navigation)
    /// and on its first mouse click, so typing a new value doesn't get glued onto the old one.</summary>
    public static readonly DependencyProperty SelectAllOnFocusProperty = DependencyProperty.RegisterAttached(
        "SelectAllOnFocus", typeof(bool), typeof(FocusAssist),
        new PropertyMetadata(false, (d, e) =>
        {
            if (d is not TextBox tb || e.NewValue is not true) return;
            // Selecting on GotKeyboardFocus covers Tab navigation and any programmatic focus.
            tb.GotKeyboardFocus += (_, _) => tb.SelectAll();
            tb.PreviewMouseLeftButtonDown += (_, args) =>
            {
                // The first click on an unfocused box focuses it and is then swallowed, so the
                // click's caret placement cannot undo the selection. Later clicks, while the box
                // is focused, pass through and place the caret normally.
                if (!tb.IsKeyboardFocusWithin) { tb.Focus(); args.Handled = true; }
            };
        }));
    public static void SetSelectAllOnFocus(DependencyObject d, bool value) => d.SetValue(SelectAllOnFocusProperty, value);
    public static bool GetSelectAllOnFocus(DependencyObject d) => (bool)d.GetValue(SelectAllOnFocusProperty);
}

/// <summary>
/// Color has no default, so GetColor returns null when it is unset. Orientation defaults to
/// Vertical. Neither property has a change callback.
/// </summary>
public static class Chip
{
    /// <summary>Attached semantic color name (ok | warn | bad | info | plain…).</summary>
    public static readonly DependencyProperty ColorProperty = DependencyProperty.RegisterAttached(
        "Color", typeof(string), typeof(Chip), new PropertyMetadata((PropertyChangedCallback?)null));
    public static void SetColor(DependencyObject d, string value) => d.SetValue(ColorProperty, value);
    public static string GetColor(DependencyObject d) => (string)d.GetValue(ColorProperty);

    public static readonly DependencyProperty OrientationProperty = DependencyProperty.RegisterAttached(
        "Orientation", typeof(Orientation), typeof(Chip), new PropertyMetadata(Orientation.Vertical));
    public static void SetOrientation(DependencyObject d, Orientation value) => d.SetValue(OrientationProperty, value);
    public static Orientation GetOrientation(DependencyObject d) => (Orientation)d.GetValue(OrientationProperty);
}

public sealed class BoolToVisibility : IValueConverter
{
    public bool Invert { get; set; }
    /// <summary>
    /// Any non-bool input, including null, counts as false, and Invert flips the result through
    /// XOR. ConvertBack treats Hidden the same as Collapsed.
    /// </summary>
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
        => (value is true) ^ Invert ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c)
        => (value is Visibility v && v == Visibility.Visible) ^ Invert;
}

public sealed class HasValueToVisibility : IValueConverter
{
    public bool Invert { get; set; }
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
    {
        // Null, blank text, int or decimal zero, false and empty collections count as no value.
        // Every other type takes the default arm and counts as a value, including a double or long
        // equal to zero.
        bool hasValue = value switch
        {
            null => false,
            string s => !string.IsNullOrWhiteSpace(s),
            int i => i != 0,
            decimal d => d != 0,
            bool b => b,
            System.Collections.ICollection col => col.Count > 0,
            _ => true,
        };
        return hasValue ^ Invert ? Visibility.Visible : Visibility.Collapsed;
    }
    public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => Binding.DoNothing;
}

public sealed class InverseBool : IValueConverter
{
    /// <summary>
    /// Null and any non-bool value become true in both directions.
    /// </summary>
    public object Convert(object v, Type t, object p, System.Globalization.CultureInfo c) => !(v is true);
    public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => !(v is true);
}

/// <summary>String equality check against a converter parameter — for radio-button groups: a checked
/// button converts back to the parameter.</summary>
public sealed class EqualsConverter : IValueConverter
{
    /// <summary>
    /// Compares ToString output ordinally, so an enum value matches its member name given as the
    /// parameter, and a null value matches a null parameter.
    /// </summary>
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
        => string.Equals(value?.ToString(), p?.ToString(), StringComparison.Ordinal);
    /// <summary>
    /// An unchecked button returns DoNothing, so the source keeps the value written by whichever
    /// button was checked.
    /// </summary>
    public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c)
        => value is true ? p! : Binding.DoNothing;
}

public sealed class EqualsToVisibility : IValueConverter
{
    public bool Invert { get; set; }
    /// <summary>
    /// Uses the same ordinal comparison as EqualsConverter, mapped to visibility and flipped by
    /// Invert.
    /// </summary>
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
        => string.Equals(value?.ToString(), p?.ToString(), StringComparison.Ordinal) ^ Invert ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => Binding.DoNothing;
}

/// <summary>"Ok" → "BadgeOkBg"/"BadgeOkFg"… A non-string value falls back to "BadgeMutedBg/Fg";
/// a brush that can't be found falls back to gray.</summary>
public sealed class BadgeBrush : IValueConverter
{
    public bool Foreground { get; set; }
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
    {
        // Worked example: "Warn" with Foreground set gives the key "BadgeWarnFg". Only
        // application-level resources are searched, never resources local to the bound element.
        var tone = value as string ?? "Muted";
        var key = (Foreground ? "Badge{0}Fg" : "Badge{0}Bg").Replace("{0}", tone);
        return Application.Current.TryFindResource(key) as Brush ?? Brushes.Gray;
    }
    public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => Binding.DoNothing;
}

/// <summary>Semantic tone name → a hex color string, for things like colored dots that need a plain
/// color value rather than a brush. Anything unrecognized falls back to a neutral (muted) gray.</summary>
public sealed class ToneColor : IValueConverter
{
    /// <summary>
    /// Matching is exact and case-sensitive, so "ok" gets the default. The result is a string, and
    /// the binding target parses it into a colour.
    /// </summary>
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c) => value as string switch
    {
        "Ok" => "#0E8A5F",
        "Warn" => "#C25E00",
        "Bad" => "#C62828",
        "Info" => "#1F5BA6",
        "Accent" => "#8C6213",
        "Purple" => "#7A1F5C",
        _ => "#546E7A",
    };
    public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => Binding.DoNothing;
}

/// <summary>A "#RRGGBB" string → a SolidColorBrush for the binding target. An empty/invalid string
/// falls back to the given resource key (converter parameter, default AccentBrush) so an unset
/// color still reads as a deliberate swatch instead of a broken binding.</summary>
public sealed class HexToBrush : IValueConverter
{
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
    {
        if (value is string hex && !string.IsNullOrWhiteSpace(hex))
        {
            // ColorConverter also accepts forms such as named colours and #AARRGGBB. Any string it
            // rejects throws and falls through to the fallback.
            try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); }
            catch { /* invalid → fall through to the theme fallback */ }
        }
        // The converter parameter names the fallback resource, with AccentBrush used when no
        // parameter is given. A resource that cannot be found ends at gray.
        return Application.Current.TryFindResource(p as string ?? "AccentBrush") as Brush ?? Brushes.Gray;
    }
    public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => Binding.DoNothing;
}

/// <summary>Formats a decimal as money.</summary>
public sealed class MoneyConverter : IValueConverter
{
    public bool Symbol { get; set; }
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
        => value is decimal d ? (Symbol ? Fmt.MoneySymbol(d) : Fmt.Money(d)) : value?.ToString() ?? "";
    public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => Binding.DoNothing;
}

/// <summary>Product image by file name → BitmapImage (null when missing).</summary>
public sealed class ImageFileConverter : IValueConverter
{
    /// <summary>
    /// Shared by every instance. While it is empty, Path.Combine returns the bare file name, which
    /// then resolves against the process's current directory.
    /// </summary>
    public static string ImagesDirectory { get; set; } = "";
    /// <summary>
    /// Static and never trimmed. A file that cannot be loaded is stored as null, so it is not
    /// retried at that path while the process runs.
    /// </summary>
    private static readonly Dictionary<string, BitmapImage?> Cache = new();
    public object? Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
    {
        if (value is not string s || string.IsNullOrWhiteSpace(s)) return null;
        if (s.StartsWith(@"\\", StringComparison.Ordinal) || s.StartsWith("//", StringComparison.Ordinal))
            return null; // UNC paths: no product images
        // A rooted path is used as it is; anything else resolves its file name against ImagesDirectory.
        string path = Path.IsPathRooted(s) ? s : Path.Combine(ImagesDirectory, Path.GetFileName(s));
        // The key is the resolved path. Because only the file name of a relative value is kept,
        // "x/a.png" and "a.png" share one entry.
        if (Cache.TryGetValue(path, out var cached)) return cached;
        BitmapImage? img = null;
        try
        {
            if (File.Exists(path))
            {
                img = new BitmapImage();
                img.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not held open
                // afterwards. Decoding at 320 pixels wide bounds the memory per image, and Freeze
                // lets one bitmap serve many bindings and threads.
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.DecodePixelWidth = 320;
                img.UriSource = new Uri(path);
                img.EndInit();
                img.Freeze();
            }
        }
        catch { img = null; }
        // A read or decode failure is cached as null, just like a missing file.
        Cache[path] = img;
        return img;
    }
    public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => Binding.DoNothing;
}

public sealed class AllEqualConverter : IMultiValueConverter
{
    public static readonly AllEqualConverter Instance = new();
    public object Convert(object?[] values, Type t, object p, System.Globalization.CultureInfo c)
        => values.Length > 1 && values.All(v => Equals(v, values[0]));
    public object?[] ConvertBack(object value, Type[] t, object p, System.Globalization.CultureInfo c)
        => t.Select(_ => (object?)Binding.DoNothing).ToArray();
}

/// <summary>true when the value is not null.</summary>
public sealed class NotNullConverter : IValueConverter
{
    public static readonly NotNullConverter Instance = new();
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c) => value != null;
    public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => Binding.DoNothing;
}

/// <summary>A string → one bullet per character, so a secret shows only its length.</summary>
public sealed class MaskConverter : IValueConverter
{
    public static readonly MaskConverter Instance = new();
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
        => new string('●', (value as string)?.Length ?? 0);
    public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => Binding.DoNothing;
}

/// <summary>Double → its value times the factor.</summary>
public sealed class Scale(double factor) : IValueConverter
{
    public static readonly Scale Times3 = new(3), Times4 = new(4);
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
        => value is double d ? d * factor : 0d;
    public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => Binding.DoNothing;
}

/// <summary>bool true → LeftToRight, otherwise the UI's current flow direction.</summary>
public sealed class LtrIfTrue : IValueConverter
{
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
        => value is true ? FlowDirection.LeftToRight : Loc.Instance.FlowDirection;
    public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => Binding.DoNothing;
}

/// <summary>Picks the bound item's NameEn or NameAr according to the UI language.</summary>
public sealed class LocalNameConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
    {
        if (value is null) return "";
        var type = value.GetType();
        // The properties are found by reflection on the runtime type. A missing property, or one
        // holding a non-string, passes null to Loc.Instance.Name.
        var en = type.GetProperty("NameEn")?.GetValue(value) as string;
        var ar = type.GetProperty("NameAr")?.GetValue(value) as string;
        return Loc.Instance.Name(en, ar);
    }
    public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => Binding.DoNothing;
}

/// <summary>Payment line → its method name in the UI language.</summary>
public sealed class PaymentNameConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
        => value is not Payment x ? "" : Loc.Instance.Name(x.MethodNameEn, x.MethodNameAr);
    public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => Binding.DoNothing;
}

/// <summary>Localization lookup — converter parameter is the key prefix.</summary>
public sealed class LocKeyConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
        => Loc.Instance.T((p as string) + value);
    public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => Binding.DoNothing;
}

/// <summary>A "#RRGGBB" string → one of a few derived brushes: a ~14% tint of the color blended
/// into white (a light fill), a ~35% darken of the color blended into black (matching text),
/// a ~45%-white mix (a lighter border) and a ~28%-black mix (a darker border)
/// — avoids hardcoding per-color hex anywhere in XAML.</summary>
public sealed class ColorShadeConverter : IValueConverter
{
    public static Color Parse(object? value)
    {
        if (value is string hex && !string.IsNullOrWhiteSpace(hex))
            try { return (Color)ColorConverter.ConvertFromString(hex.Trim()); }
            catch { /* invalid -> fall through to the default */ }
        // Blank or unparseable input returns this fixed colour. Surrounding whitespace is trimmed
        // before parsing.
        return Color.FromRgb(0x45, 0x5A, 0x64);
    }

    /// <summary>
    /// A linear blend truncated to a byte. With R = 200, "tint" gives 200 + 55 × 0.86 = 247.3,
    /// stored as 247, and "dark" gives 200 − 200 × 0.35 = 130. FromRgb makes the result opaque, so
    /// any alpha in the input is dropped.
    /// </summary>
    private static Color Mix(Color a, Color b, double amountOfB) => System.Windows.Media.Color.FromRgb(
        (byte)(a.R + (b.R - a.R) * amountOfB),
        (byte)(a.G + (b.G - a.G) * amountOfB),
        (byte)(a.B + (b.B - a.B) * amountOfB));

    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
    {
        var color = Parse(value);
        // Any other parameter, including none, returns the parsed colour unchanged.
        var result = (p as string) switch
        {
            "tint" => Mix(color, Colors.White, 0.86),   // ~14% tint
            "dark" => Mix(color, Colors.Black, 0.35),   // ~35% darken
            "border" => Mix(color, Colors.White, 0.45), // lighter border
            "edge" => Mix(color, Colors.Black, 0.28),   // darker border
            _ => color,
        };
        var brush = new SolidColorBrush(result);
        // Every call creates a new brush, and freezing it makes it read-only and usable from any
        // thread.
        brush.Freeze();
        return brush;
    }

    public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => Binding.DoNothing;
}
