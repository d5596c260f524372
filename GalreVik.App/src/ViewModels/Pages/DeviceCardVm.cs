/*
 * Holds a device card's fixed title and icon plus three observable strings, with Status and Detail
 * starting empty and Kind starting as Muted until a caller sets them.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>One device's live state. Kind drives the indicator color (Ok / Warn / Bad / Muted).</summary>
public sealed partial class DeviceCardVm : ObservableObject
{
    public DeviceCardVm(string title, string icon)
    {
        Title = title;
        Icon = icon;
        _status = "";
        _kind = "Muted";
        _detail = "";
    }

    public string Title { get; }
    public string Icon { get; }

    /// <summary>
    /// NotNull lets callers treat the generated properties as non-null, and the constructor assigns
    /// all three fields to keep that true.
    /// </summary>
    [ObservableProperty] [NotNull] private string? _status;
    [ObservableProperty] [NotNull] private string? _kind;
    [ObservableProperty] [NotNull] private string? _detail;
}
