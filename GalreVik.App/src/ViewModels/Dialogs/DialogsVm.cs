/*
 * View models for three dialogs built on DialogVm: a message box whose kind sets its glyph, tone
 * swatch and question mode; a text prompt that can offer active reasons from a bilingual list; and
 * a numeric keypad. Each one confirms through its Ok command. That command either sets Error and
 * leaves the dialog open, or passes a result to Close: true, a trimmed string or a ReasonResult,
 * or a decimal.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalreVik.App.Infrastructure;
using GalreVik.Domain.Common;

namespace GalreVik.App.ViewModels.Dialogs;

public sealed partial class MessageDialogVm : DialogVm
{
    public MessageDialogVm(string title, string message, MessageKind kind)
    {
        Title = title; Message = message; Kind = kind;
    }

    public string Message { get; }
    public MessageKind Kind { get; }

    public bool IsQuestion => Kind is MessageKind.Question or MessageKind.Success;

    // Unified dialog width.
    public override double DialogWidth => 480;

    /// <summary>
    /// Any kind not listed here falls back to the last glyph.
    /// </summary>
    public string Icon => Kind switch
    {
        MessageKind.Error => "\uE783", MessageKind.Danger => "\uE7BA",
        MessageKind.Question => "\uE9CE", MessageKind.Success => "\uE73E",
        _ => "\uE946"
    };

    // Semantic tone → name of an accent swatch.
    public string Badge => Kind switch
    {
        MessageKind.Danger or MessageKind.Error => "Bad",
        MessageKind.Success => "Ok",
        MessageKind.Question => "Accent",
        _ => "Info"
    };

    [RelayCommand]
    private void Ok() => Close(true);
}

/// <summary>One entry of the minor-downtime reason list. Display follows
/// the active UI language (Name(en, ar)); <see cref="Code"/> is the
/// semantic stored code — e.g. "other" may carry a free-text detail.</summary>
public sealed record ReasonOption(string Code, string Text)
{
    /// <summary>
    /// List controls that render an item through ToString show the localized name rather than the
    /// record's default text.
    /// </summary>
    public override string ToString() => Text;
}

/// <summary>
/// Code is "other" when no reason was picked, and Text is the typed detail or else the picked
/// reason's name.
/// </summary>
public sealed record ReasonResult(string Code, string Text);

public sealed partial class PromptDialogVm : DialogVm
{
    public PromptDialogVm(string title, string label, string? initial = null,
        IEnumerable<LocalText>? reasons = null,
        bool required = true, bool multiline = false)
    {
        Title = title; Label = label; Text = initial ?? "";
        Required = required; Multiline = multiline;
        // Inactive entries are skipped, and each name is resolved once, here, in the language
        // active at that moment.
        if (reasons != null)
            foreach (var r in reasons.Where(r => r.IsActive))
                Reasons.Add(new ReasonOption(r.Code, L.Name(r.NameEn, r.NameAr)));
    }

    public string Label { get; }
    public bool Required { get; }
    public bool Multiline { get; }

    public ObservableCollection<ReasonOption> Reasons { get; } = [];
    public bool HasReasons => Reasons.Count > 0;
    [ObservableProperty] private ReasonOption? _selectedReason;

    /// <summary>
    /// Text is replaced only while it is blank or still equals some reason's name, so typed detail
    /// survives. For example, picking "Jam" and then "Power" swaps "Jam" for "Power", but "belt
    /// slipped" stays.
    /// </summary>
    partial void OnSelectedReasonChanged(ReasonOption? value)
    {
        // A catalogued reason drops its text into the editable detail
        // field; "other" (and nothing-selected) keeps free text.
        if (value is { Code: not "other" }
            && (string.IsNullOrWhiteSpace(Text)
                || Reasons.Any(r => r.Text == Text)))
            Text = value.Text;
    }

    [ObservableProperty] private string _text = "";

    [RelayCommand]
    private void Ok()
    {
        // A selected reason satisfies Required even when the text is blank.
        if (Required && string.IsNullOrWhiteSpace(Text) && SelectedReason == null)
        { Error = L.T("Val.Required"); return; }
        // With no selection the code falls back to "other", and blank text falls back to the
        // selected reason's name.
        if (HasReasons)
            Close(new ReasonResult(SelectedReason?.Code ?? "other",
                string.IsNullOrWhiteSpace(Text)
                    ? SelectedReason?.Text ?? "" : Text.Trim()));
        else
            Close(Text.Trim());
    }
}

/// <summary>Shared numeric keypad dialog: numbers are entered through
/// this panel rather than the system keyboard.</summary>
public sealed partial class KeypadDialogVm : DialogVm
{
    public KeypadDialogVm(string title, decimal? initial, bool allowDecimal = true,
        decimal? max = null, string? hint = null)
    {
        Title = title;
        // Both a null and a zero initial value start with an empty field.
        Text = initial.GetValueOrDefault() != 0 ? Fmt.Number(initial!.Value) : "";
        AllowDecimal = allowDecimal;
        Max = max;
        Hint = hint;
    }

    public bool AllowDecimal { get; }
    public decimal? Max { get; }
    public string? Hint { get; }
    public override double DialogWidth => 380;

    [RelayCommand]
    private void Key(string? key)
    {
        Error = null;
        // The first key press replaces the prefilled value, except backspace, which edits it
        // instead.
        if (_fresh && key != "<") { Text = ""; }
        _fresh = false;
        switch (key)
        {
            case "C": Text = ""; return;
            case "<": Text = Text.Length == 0 ? "" : Text[..^1]; return;
            case ".":
                if (AllowDecimal && !Text.Contains('.'))
                    Text = (Text.Length == 0 ? "0" : Text) + ".";
                return;
            default:
                // The 12-character cap counts the decimal point.
                if (Text.Length < 12) Text += key;
                return;
        }
    }

    [ObservableProperty] private string _text = "";
    private bool _fresh = true;

    [RelayCommand]
    private void Ok()
    {
        // Negative values are rejected. Max is inclusive, so a value equal to it passes.
        if (!Fmt.TryParseDecimal(Text, out var v) || v < 0)
        { Error = L.T("Val.Number"); return; }
        if (Max is { } max && v > max) { Error = L.F("Val.Max", max); return; }
        Close(v);
    }
}
