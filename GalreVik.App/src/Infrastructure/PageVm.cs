/*
 * Describes a list page's grid and toolbar as plain data. ColumnDef says how to turn a row's item
 * into cell text and how to lay the column out, and RowVm holds one item with its
 * already-formatted cells in the same order as the columns. PageAction pairs a translation key and
 * an icon name with an async command, and starts disabled when it needs a selection. PageVm is the
 * base of every page model: its title is resolved from TitleKey on each read, and its LoadAsync
 * and OnLeave hooks do nothing unless overridden.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GalreVik.App.Infrastructure;

/// <summary>
/// One rendered row of a page's grid (se-05 §7.1): the cells of the row, in column order —
/// plus the status badges appended after the cells (se-05 §7.1.1).
/// </summary>
public sealed class RowVm
{
    /// <summary>What this row says — the entity a double click opens, and what a selection
    /// hands the screen's commands.</summary>
    public required object Item { get; init; }

    /// <summary>One per column, in order — each already formatted in the active language
    /// (se-05 §7.1.3).</summary>
    public required string[] Cells { get; init; }

    /// <summary>Display strings for the entity's <c>StatusFlags</c>, each resolved to its
    /// current-language label (se-05 §7.1.1). Empty on entities that do not carry the field.</summary>
    public required string[] Badges { get; init; }

    /// <summary>Whether the row is drawn muted (a sold item, an inactive customer — the
    /// entity's own word).</summary>
    public bool Muted { get; init; }
}

/// <summary>One column of a page's grid (se-05 §7.1.2): where its text comes from, how
/// wide it is, which way its cells hang, and whether its cells keep the Latin form (se-05
/// §3.1 — codes, names, phones and amounts read left to right in both languages).</summary>
public sealed class ColumnDef
{
    /// <summary>The cell's text for a row's item — empty by default.</summary>
    public Func<object, string> Text { get; init; } = _ => "";

    /// <summary>The header's key — never a call (se-05 rule 6).</summary>
    public string HeaderKey { get; init; } = "";

    /// <summary>A fixed width in device-independent units; zero means proportional share.</summary>
    public double Width { get; init; }

    /// <summary>Proportional share when <see cref="Width"/> is zero.</summary>
    public bool Star { get; init; }

    /// <summary>How the column's cells hang and read (se-05 §7.1.5).</summary>
    public CellAlign Align { get; init; }

    /// <summary>Latin form in both languages — codes, names, phones (se-05 §9).</summary>
    public bool Mono { get; init; }

    /// <summary>Present only on the status column (se-05 §7.1.1): the raw text still decides
    /// the unknown-value marker, the badge is what is shown.</summary>
    public Func<object, string?>? Badge { get; init; }
}

/// <summary>
/// One toolbar action of a <c>ListPageVm</c> (se-05 §7): the key the label resolves from,
/// the icon by name, and whether a selection gates it.
/// </summary>
public sealed partial class PageAction(
    string labelKey, string icon, IAsyncRelayCommand command,
    bool primary = false, bool needsSelection = false) : ObservableObject
{
    /// <summary>
    /// Only the key is kept, so Label goes through Loc.Instance.T each time it is read. The label
    /// therefore follows a language switch, and an unknown key shows as the key itself.
    /// </summary>
    private readonly string _labelKey = labelKey;

    /// <summary>The translation key — resolved on every read, never cached, so a rebuilt
    /// page (language switch) loses nothing.</summary>
    public string Label => Loc.Instance.T(_labelKey);

    /// <summary>The icon's name only — the visual layer resolves the glyph (ADR-002 §4.3).</summary>
    public string Icon { get; } = icon;

    /// <summary>The command the button raises.</summary>
    public IAsyncRelayCommand Command { get; } = command;

    /// <summary>The one action drawn as a solid blue button (se-05 §7.5).</summary>
    public bool Primary { get; } = primary;

    /// <summary>Whether the action needs a selected row — disabled without one (se-05 §7.5).</summary>
    public bool NeedsSelection { get; } = needsSelection;

    /// <summary>
    /// Starts as the opposite of needsSelection: an action that needs a row stays disabled until
    /// the page sets IsEnabled, while every other action starts enabled. The toolkit generates the
    /// notifying IsEnabled property from this field.
    /// </summary>
    [ObservableProperty]
    private bool _isEnabled = !needsSelection;
}

/// <summary>
/// The base of every screen's model (ADR-002): its top-bar title, read when a tab opens,
/// and the hooks the host calls. A bare base is enough for a screen with no data of its own
/// — a dashboard hub, a blocked-licence explanation.
/// </summary>
public abstract class PageVm : ViewModelBase
{
    /// <summary>The tab's title: resource keys, translated at read time — the visual layer
    /// never sees a call (se-05 rule 6).</summary>
    public string Title => L.T(TitleKey);

    /// <summary>The translation key the title resolves from.</summary>
    public abstract string TitleKey { get; }

    /// <summary>
    /// Loads the page's data when its tab opens — a default, since a screen with nothing to
    /// load (a hub) has nothing to override. <paramref name="parameter"/> is what the host
    /// passes when a menu or a dock names a record.
    /// </summary>
    public virtual Task LoadAsync(object? parameter = null) => Task.CompletedTask;

    /// <summary>The user moved to another tab: forget what the screen was holding on to.</summary>
    public virtual void OnLeave()
    {
    }
}
