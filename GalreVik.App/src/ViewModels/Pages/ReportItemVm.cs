/*
 * Holds one entry of the report catalogue: the report kind it runs, its title looked up on every
 * read under the key the report service gives its results, and a bindable selection flag.
 */
using GalreVik.App.Infrastructure;
using GalreVik.Application.Reports;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>A report in the catalogue sidebar.</summary>
public sealed partial class ReportItemVm : ObservableObject
{
    public ReportItemVm(ReportKind kind) => Kind = kind;

    public ReportKind Kind { get; }
    public string Title => Loc.Instance.T("Report." + Kind);
    [ObservableProperty] private bool _isSelected;
}
