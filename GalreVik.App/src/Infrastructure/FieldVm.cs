/*
 * The base of every form field (label, hint, width, required, visible, enabled, error) and the
 * three typed-in kinds: text, number and password. The chosen kinds live in Form.cs. A number
 * field keeps the text as typed and reads the value from it, so a half-typed number is never
 * lost; Validate checks it against Decimals, Min and Max.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalreVik.App.Infrastructure;

/// <summary>One field of a <see cref="FormVm"/>.</summary>
public abstract partial class FieldVm : ObservableObject
{
    /// <summary>Shown above the control.</summary>
    public string Label { get; set; } = "";

    /// <summary>Shown under the control, when set.</summary>
    public string? Hint { get; set; }

    /// <summary>1 = half a row, 2 = a whole row (<see cref="Controls.FormPanel"/>).</summary>
    public int Span { get; set; } = 1;

    /// <summary>Must hold something to pass <see cref="Validate"/>.</summary>
    public bool Required { get; set; }

    [ObservableProperty]
    private bool _isVisible = true;

    [ObservableProperty]
    private bool _isEnabled = true;

    /// <summary>Why the field fails — shown under it.</summary>
    [ObservableProperty]
    private string? _error;

    /// <summary>Clears the last verdict; the kinds add their own checks after it.</summary>
    public virtual bool Validate()
    {
        Error = null;
        return true;
    }

    /// <summary>Sets the error from a translation key and returns false.</summary>
    protected bool Fail(string key, params object[] args)
    {
        Error = args.Length == 0 ? Loc.Instance.T(key) : Loc.Instance.F(key, args);
        return false;
    }
}

/// <summary>A line (or, with <see cref="Multiline"/>, a box) of text.</summary>
public sealed partial class TextFieldVm : FieldVm
{
    [ObservableProperty]
    private string _value = "";

    /// <summary>Latin text (codes, phones, e-mail) that reads left to right in both languages.</summary>
    public bool LeftToRight { get; set; }

    public bool Multiline { get; set; }

    /// <summary>0 = no limit; the box stops typing beyond it.</summary>
    public int MaxLength { get; set; }

    /// <summary>The text without outer blanks, or null when there is none — for optional values.</summary>
    public string? Trimmed => string.IsNullOrWhiteSpace(Value) ? null : Value.Trim();

    /// <inheritdoc/>
    public override bool Validate()
    {
        base.Validate();
        return !Required || !string.IsNullOrWhiteSpace(Value) || Fail("Val.Required");
    }
}

/// <summary>A secret, bound through <see cref="Controls.PasswordAssist"/>.</summary>
public sealed partial class PasswordFieldVm : FieldVm
{
    [ObservableProperty]
    private string _value = "";

    /// <inheritdoc/>
    public override bool Validate()
    {
        base.Validate();
        return !Required || Value.Length > 0 || Fail("Val.Required");
    }
}

/// <summary>A number typed in any of the digits <see cref="Fmt.TryParseDecimal"/> reads.</summary>
public sealed partial class NumberFieldVm : FieldVm
{
    /// <summary>The box, as typed.</summary>
    [ObservableProperty]
    private string _text = "";

    /// <summary>Decimal places allowed; 0 for whole numbers.</summary>
    public int Decimals { get; set; } = 3;

    /// <summary>Nothing below zero unless a page says otherwise.</summary>
    public decimal? Min { get; set; } = 0;

    public decimal? Max { get; set; }

    /// <summary>An amount of money: the currency's decimals instead of <see cref="Decimals"/>.</summary>
    public bool IsMoney { get; set; }

    /// <summary>The number, or null when the box is blank or unreadable.</summary>
    public decimal? NullableValue => Fmt.TryParseDecimal(Text, out var v) ? v : null;

    /// <summary>The number, 0 when blank.</summary>
    public decimal Value => NullableValue ?? 0m;

    /// <inheritdoc/>
    public override bool Validate()
    {
        base.Validate();
        if (string.IsNullOrWhiteSpace(Text)) return !Required || Fail("Val.Required");
        if (NullableValue is not { } v || decimal.Round(v, IsMoney ? Fmt.Currency.Decimals : Decimals) != v)
            return Fail("Val.Number");
        if (Min is { } min && v < min) return Fail("Val.Min", min);
        return Max is not { } max || v <= max || Fail("Val.Max", max);
    }
}
