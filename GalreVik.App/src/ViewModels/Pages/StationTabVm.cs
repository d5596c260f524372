/*
 * Holds one station tab: a fixed id and name, plus an observable selection flag the tab strip can
 * bind to.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>A station in the tab strip.</summary>
public sealed partial class StationTabVm : ObservableObject
{
    public StationTabVm(Guid? id, string name)
    {
        Id = id;
        Name = name;
    }

    /// <summary><c>null</c> is the <i>All</i> tab.</summary>
    public Guid? Id { get; }

    public string Name { get; }

    [ObservableProperty] private bool _isSelected;
}
