/*
 * Builds screen forms out of field models. Each field kind holds one value with change
 * notification, a FormVm keeps the fields in display order, and FormVm.Validate asks every
 * visible, enabled field for its verdict. Choice and multi-choice fields carry the chosen thing
 * itself as their value, so reading a field back needs no mapping from a position to a meaning.
 * Every Validate override runs the base check first, then fails with the Val.Required key only
 * when the field is Required and holds nothing.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace GalreVik.App.Infrastructure;

/// <summary>A yes-or-no control.</summary>
public sealed partial class BoolFieldVm : FieldVm
{
    [ObservableProperty]
    private bool _value;
}

/// <summary>A named choice from a list — the statuses, the kinds, what is neither yes nor no.
/// Each <see cref="Options"/> entry names what is chosen, never a position in the list
/// (coding-conventions §3, §20).</summary>
public sealed partial class ChoiceFieldVm : FieldVm
{
    /// <summary>What is chosen — the selected option's <c>Value</c>, whatever type the field
    /// works in.</summary>
    public object? SelectedValue
    {
        get => Selected?.Value;
        // Matches with Equals, so a boxed enum finds its option by value. When values repeat, the
        // first option wins. A null or unknown value leaves Selected null, meaning nothing is
        // chosen.
        set => Selected = Options.FirstOrDefault(o => Equals(o.Value, value));
    }

    /// <summary>The choice as the field's own type — null when nothing is chosen or the choice
    /// is of another type.</summary>
    public T? Get<T>() => Selected?.Value is T v ? v : default;

    /// <summary>Fills the choices, then picks one by its value.</summary>
    /// <returns>This control, so <see cref="FormVm.Add"/> can read it.</returns>
    public ChoiceFieldVm With(IEnumerable<Option> options, object? selected = null)
    {
        // Clearing first means a second With call replaces the choices instead of appending to
        // them.
        Options.Clear();
        foreach (Option option in options) Options.Add(option);
        // The list is filled before the selection is made; selecting earlier would find no
        // matching option and leave nothing chosen.
        SelectedValue = selected;
        return this;
    }

    [ObservableProperty]
    private Option? _selected;

    /// <summary>All choices.</summary>
    public ObservableCollection<Option> Options { get; } = [];

    /// <inheritdoc/>
    public override bool Validate()
    {
        base.Validate();
        // Because of the short-circuit, Fail is reached only when the field is required and no
        // option is chosen. An optional field returns true here whatever the base check did.
        return !Required || Selected?.Value is not null || Fail("Val.Required");
    }
}

/// <summary>One named value — what a choice list holds.</summary>
/// <param name="Value">What the code gets — an enum — made once, where the list is
/// assembled, and never guessed from a position.</param>
public sealed record Option(object Value, string Text)
{
    /// <inheritdoc/>
    public override string ToString() => Text;
}

/// <summary>One choice on a <see cref="MultiChoiceFieldVm"/>.</summary>
public sealed partial class CheckOption(object value, string text, bool isChecked = false) : ObservableObject
{
    /// <summary>What the code gets when this is checked — an enum or an entity, made once,
    /// where the list is assembled, and never guessed from <see cref="Text"/>.</summary>
    public object Value { get; } = value;

    /// <summary>Shown after the box — already in the language it is to be read in.</summary>
    public string Text { get; } = text;

    [ObservableProperty]
    private bool _isChecked = isChecked;
}

/// <summary>Several choices out of one list — what is not one-of-them: the permissions a
/// profile carries, the places a deal bans.</summary>
public sealed class MultiChoiceFieldVm : FieldVm
{
    /// <summary>Every choice out of the list — chosen or not.</summary>
    public ObservableCollection<CheckOption> Options { get; } = [];

    /// <summary>The ticked ones, as the field's own type.</summary>
    public IEnumerable<T> Selected<T>() => Options.Where(o => o.IsChecked).Select(o => (T)o.Value);

    /// <inheritdoc/>
    public override bool Validate()
    {
        base.Validate();
        // Ticks are counted at validation time. With an empty Options list, a required field
        // always fails.
        return !Required || Options.Any(o => o.IsChecked) || Fail("Val.Required");
    }
}

/// <summary>A date.</summary>
public sealed partial class DateFieldVm : FieldVm
{
    /// <summary>Null is allowed only on a field that is not required — otherwise
    /// <see cref="Validate"/> objects.</summary>
    public DateOnly? DateValue
    {
        // The getter drops any time of day and the setter stores midnight, so a round trip through
        // DateValue keeps only the date.
        get => Value is { } v ? DateOnly.FromDateTime(v) : null;
        set => Value = value?.ToDateTime(TimeOnly.MinValue);
    }

    [ObservableProperty]
    private DateTime? _value;

    /// <inheritdoc/>
    public override bool Validate()
    {
        base.Validate();
        return !Required || Value is not null || Fail("Val.Required");
    }
}

/// <summary>An optional picture — the item photo, the staff ID photo — chosen from a file.</summary>
public sealed partial class FileFieldVm : FieldVm
{
    /// <summary>The dialog's own filter, in its own syntax (<c>"Images|*.png;*.jpg"</c>) — not a
    /// translation, and kept whole because the dialog parses it.</summary>
    public string Filter { get; init; } = "Images|*.png;*.jpg;*.jpeg;*.bmp";

    [ObservableProperty]
    private string? _path;

    /// <summary>Asks for a file.</summary>
    [RelayCommand]
    private void Browse()
    {
        var dialog = new OpenFileDialog { Filter = Filter };
        // ShowDialog returns a nullable bool, and only true changes Path, so cancelling keeps the
        // earlier choice. Only the path is stored; the file is not opened here.
        if (dialog.ShowDialog() == true) Path = dialog.FileName;
    }

    /// <summary>Takes the file away — the control's own button.</summary>
    [RelayCommand]
    private void Clear() => Path = null;
}

/// <summary>A heading that draws no control — the card's column grouping, not a language's.</summary>
public sealed class SectionFieldVm : FieldVm
{
    /// <summary>A section holds its whole row to itself.</summary>
    public SectionFieldVm() => Span = 2;
}

/// <summary>A compiled screen (I16, se-05 §7): its fields in one list, with two columns holding
/// <see cref="FieldVm.Span"/>, and the one rule of verdicts over all of them.</summary>
public sealed class FormVm
{
    /// <summary>All fields, in display order. A field the code hides or disables stays in the
    /// list but contributes nothing to validation.</summary>
    public ObservableCollection<FieldVm> Fields { get; } = [];

    /// <summary>Adds a field. Returns it, so a screen reads a value back without a second lookup.</summary>
    public T Add<T>(T field) where T : FieldVm
    {
        Fields.Add(field);
        return field;
    }

    /// <summary>Validates every visible, enabled field.</summary>
    public bool Validate()
    {
        var ok = true;
        foreach (FieldVm field in Fields)
        {
            // A hidden or disabled field is skipped entirely, so its Validate is never called.
            if (!field.IsVisible || !field.IsEnabled) continue;

            // Uses &= instead of && so every field still gets its own Validate call after one has
            // failed. A form with no fields is valid.
            ok &= field.Validate();
        }

        return ok;
    }
}
