/*
 * Shows several child pages as tabs and loads each one only the first time it is selected. The
 * _loaded set records which tabs have loaded since the last LoadAsync. LoadAsync clears that set,
 * then picks the requested tab or the first one and loads it. Selecting another tab later triggers
 * its load once.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalreVik.App.Infrastructure;

/// <summary>
/// A screen whose top level is a tab strip. Each tab's page is loaded when it is first shown.
/// </summary>
public abstract partial class TabsPageVm : PageVm
{
    public ObservableCollection<PageVm> Tabs { get; } = new();

    /// <summary>The tabs already loaded since the last <see cref="LoadAsync"/>.</summary>
    private readonly HashSet<PageVm> _loaded = new();

    [ObservableProperty] private PageVm? _selectedTab;

    public override async Task LoadAsync(object? parameter = null)
    {
        // Clearing first makes every tab count as unloaded again after the tab screen itself
        // reloads.
        _loaded.Clear();
        // An int parameter picks the tab by index. Out-of-range or non-int values keep the current
        // selection.
        if (parameter is int index && index >= 0 && index < Tabs.Count)
        {
            _loaded.Add(Tabs[index]);               // marked first so OnSelectedTabChanged skips it
            SelectedTab = Tabs[index];
        }
        // The first tab is chosen only when nothing is selected yet.
        if (SelectedTab == null && Tabs.FirstOrDefault() is { } first)
        {
            _loaded.Add(first);
            SelectedTab = first;
        }
        if (SelectedTab != null)
        {
            _loaded.Add(SelectedTab);
            await SelectedTab.LoadAsync(parameter);
        }
    }

    partial void OnSelectedTabChanged(PageVm? value)
    {
        // HashSet.Add returns false for a tab that has already loaded, so revisiting a tab does
        // not reload it. This load is not awaited.
        if (value != null && _loaded.Add(value))
            _ = value.LoadAsync();
    }
}
