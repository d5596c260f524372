/*
 * Turns fetched entities into searchable grid rows with footer buttons. LoadAsync fetches into a
 * private list, and ApplyFilter rebuilds Rows from that list whenever the search text changes.
 * After a load, the previously selected item is selected again, matched by reference or by entity
 * Id. Changing SelectedRow enables or disables every action that needs a selection, so those
 * buttons follow the grid. Each page defines its columns once through Col; they supply each row's
 * cell text and badges, and search matches against the same text.
 */
using System.Collections.ObjectModel;
using GalreVik.Domain.Common;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GalreVik.App.Infrastructure;

/// <summary>Shared plumbing for every list page. Kept free of the entity type so page code
/// can hold a <c>ListPageBase</c> without knowing what it lists.</summary>
public abstract partial class ListPageBase : PageVm
{
    /// <summary>The rows shown in the grid, after search.</summary>
    public ObservableCollection<RowVm> Rows { get; } = new();

    /// <summary>What the footer button runs; an entry with <see cref="PageAction.Primary"/> gets the accent.</summary>
    public ObservableCollection<PageAction> Actions { get; } = new();

    /// <summary>The grid's columns.</summary>
    public List<ColumnDef> Columns { get; } = new();

    /// <summary>
    /// Setting this enables or disables the selection-bound actions in OnSelectedRowChanged.
    /// </summary>
    [ObservableProperty] private RowVm? _selectedRow;
    /// <summary>
    /// Every change reruns ApplyFilter. It starts empty, so the first load shows every item.
    /// </summary>
    [ObservableProperty] private string _searchText = "";
    /// <summary>
    /// Number of rows left after search, set at the end of each ApplyFilter.
    /// </summary>
    [ObservableProperty] private int _count;

    public abstract void ApplyFilter();

    /// <summary>Whether the page has a search box at all.</summary>
    public virtual bool ShowSearch => true;

    /// <summary>The key shown when the (possibly filtered) list is empty.</summary>
    public virtual string EmptyKey => "List.Empty";

    /// <summary>Extra content shown above the grid, if the page has any.</summary>
    public virtual object? FilterContent => null;

    /// <summary>The detail content of a list shown as master/detail.</summary>
    public virtual object? DetailContent => null;

    /// <summary>
    /// Runs when a row is opened. The base does nothing, and ListPageVm routes it to EditAsync for
    /// the selected item.
    /// </summary>
    [RelayCommand] private Task Open() => OpenSelectedAsync();

    protected virtual Task OpenSelectedAsync() => Task.CompletedTask;

    [RelayCommand]
    public Task Reload() => LoadAsync();

    partial void OnSelectedRowChanged(RowVm? value)
    {
        // Only actions added with needsSelection true are touched; the others keep their state
        // whatever the selection.
        foreach (var action in Actions.Where(a => a.NeedsSelection))
            action.IsEnabled = value != null;
        OnSelectionChanged();
    }

    /// <summary>The selection changed; pages use this to refresh their action buttons'
    /// enabled state.</summary>
    protected virtual void OnSelectionChanged() { }

    /// <summary>
    /// There is no debounce, so each keystroke rebuilds Rows in full.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplyFilter();
}

/// <summary>
/// A list page for one entity type: the fetched items, search over the columns' text, and
/// footer actions that work with or without a selected row. <see cref="ListPageBase.OpenCommand"/>
/// runs <see cref="EditAsync"/> on the selected row.
/// </summary>
/// <typeparam name="T">The entity type this screen lists.</typeparam>
public abstract class ListPageVm<T> : ListPageBase where T : class
{
    /// <summary>
    /// Holds the unfiltered fetch result. It is replaced on each load and never changed by search,
    /// so clearing the search restores every row without fetching again.
    /// </summary>
    private List<T> _all = new();

    /// <summary>Fetches everything matching the current filters.</summary>
    protected abstract Task<IEnumerable<T>> FetchAsync();

    /// <summary>The selected entity, if any.</summary>
    public T? Selected => SelectedRow?.Item as T;

    /// <summary>Everything fetched before search.</summary>
    public IReadOnlyList<T> AllItems => _all;

    /// <summary>Whether an item matches the search text; pages with extra filters override.</summary>
    protected virtual bool Matches(T item, string text) =>
        Columns.Any(c => c.Text(item)?.Contains(text, StringComparison.OrdinalIgnoreCase) == true);

    /// <summary>Whether a row is shown muted - a page's way of marking inactive rows.</summary>
    protected virtual bool IsMuted(T item) => false;

    /// <summary>Opens the selected row in the page's editor (double-click / Enter).</summary>
    protected virtual Task EditAsync(T item) => Task.CompletedTask;

    /// <summary>
    /// Does nothing when no row is selected.
    /// </summary>
    protected override Task OpenSelectedAsync() => Selected is { } item ? EditAsync(item) : Task.CompletedTask;

    public override async Task LoadAsync(object? parameter = null)
    {
        // The fetch, filter and reselect steps all run inside one RunAsync call.
        await RunAsync(async () =>
        {
            // Remember the selection across the reload (edits reload too).
            var selected = Selected;
            // ToList reads the fetched sequence once, so search can rescan the list as often as it
            // needs.
            _all = (await FetchAsync()).ToList();
            // Rebuilding Rows replaces every RowVm, so the old SelectedRow is no longer in the
            // list; the lookup below finds its replacement.
            ApplyFilter();
            // Matches by reference first, then through Same. For example, an edited entity fetched
            // again as a new object with Id 7 still selects the row holding Id 7. If nothing
            // matches, SelectedRow becomes null and the selection actions are disabled.
            if (selected != null)
                SelectedRow = Rows.FirstOrDefault(r => r.Item == selected || Same(r.Item, selected));
        });
    }

    /// <summary>
    /// Entities compare by Id; any other values fall back to object.Equals.
    /// </summary>
    private static bool Same(object? a, object? b) =>
        a is Entity x && b is Entity y ? x.Id == y.Id : Equals(a, b);

    public override void ApplyFilter()
    {
        // Trimming means a search of only spaces shows the full list.
        var text = SearchText.Trim();
        // Empty text reuses _all as it is. Otherwise each item goes through Matches, so "piz"
        // finds a column reading "Pizza" regardless of case.
        var view = text.Length == 0 ? _all : _all.Where(i => Matches(i, text)).ToList();
        Rows.Clear();
        // Cells and badges are computed once per rebuild and stored as arrays indexed like
        // Columns, so the grid reads them without calling the column functions again.
        foreach (var item in view)
            Rows.Add(new RowVm
            {
                Item = item,
                Cells = Columns.Select(c => c.Text(item)).ToArray(),
                Badges = Columns.Select(c => c.Badge?.Invoke(item)).ToArray(),
                Muted = IsMuted(item)
            });
        Count = Rows.Count;
    }

    /// <summary>Adds a footer button that needs no selection.</summary>
    protected void Action(string labelKey, string icon, Func<Task> run, bool primary = false) =>
        Actions.Add(new PageAction(labelKey, icon, new AsyncRelayCommand(run), primary, false));

    /// <summary>Adds a footer button that acts on the selected row.</summary>
    protected void SelectionAction(string labelKey, string icon, Func<T, Task> run, bool primary = false) =>
        Actions.Add(new PageAction(labelKey, icon, new AsyncRelayCommand(async () =>
        {
            // Does nothing if no row is selected when the button runs.
            if (Selected is { } item)
                await run(item);
        }), primary, true));

    /// <summary>
    /// Wraps the typed functions to take object, which lets ColumnDef stay non-generic. A width of
    /// zero always means star sizing: Col("Name", n =&gt; n.Name) is star, while passing a width of
    /// 90 gives a fixed 90 unless star is also true.
    /// </summary>
    protected static ColumnDef Col(string header, Func<T, string?> text, double width = 0,
        bool star = false, CellAlign align = CellAlign.Start, Func<T, string?>? badge = null, bool mono = false) =>
        new()
        {
            HeaderKey = header,
            Text = o => text((T)o),
            Width = width,
            Star = star || width == 0,
            Align = align,
            Badge = badge == null ? null : o => badge((T)o),
            Mono = mono
        };
}
