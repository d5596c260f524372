/*
 * Holds a report's From–To range and an optional status. Presets and status changes call the
 * supplied apply callback at once, while manual date edits wait for the Apply command.
 */
using System.Collections.ObjectModel;
using GalreVik.App.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>
/// Report date filter: a From–To range with quick presets, plus an optional status filter.
/// </summary>
public sealed partial class DateRangeFilterVm : ObservableObject
{
    private readonly Func<Task> _apply;

    public ObservableCollection<Option> Statuses { get; } = new();

    public DateRangeFilterVm(Func<Task> apply, int days = 0)
    {
        _apply = apply;
        _to = UiServices.Instance.BusinessToday;
        // With the default days of 0 the range is today only; days 7 gives seven days back through
        // today, eight days inclusive.
        _from = _to.AddDays(-days);
    }

    public DateOnly FromDate => DateOnly.FromDateTime(From);
    public DateOnly ToDate => DateOnly.FromDateTime(To);

    public bool HasStatuses => Statuses.Count > 0;

    [RelayCommand]
    private Task Apply() => _apply();

    [RelayCommand]
    private Task Preset(string preset)
    {
        var today = UiServices.Instance.BusinessToday;
        (From, To) = preset switch
        {
            "yesterday" => (today.AddDays(-1), today.AddDays(-1)),
            "week" => (today.AddDays(-(((int)today.DayOfWeek + 1) % 7)), today), // Sat..today
            "month" => (new DateTime(today.Year, today.Month, 1), today),
            "30" => (today.AddDays(-29), today),
            _ => (today, today),
        };
        return _apply();
    }

    [ObservableProperty] private DateTime _from;
    [ObservableProperty] private DateTime _to;
    [ObservableProperty] private Option? _status;

    /// <summary>
    /// The returned task is discarded, so setting the status does not wait for the reload.
    /// </summary>
    partial void OnStatusChanged(Option? value) => _ = _apply();
}
