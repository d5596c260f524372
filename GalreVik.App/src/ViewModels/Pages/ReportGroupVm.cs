/*
 * Holds one titled group of the report catalogue and the reports listed under it.
 */
namespace GalreVik.App.ViewModels.Pages;

/// <summary>A group heading of the report catalogue with its reports.</summary>
public sealed class ReportGroupVm
{
    public ReportGroupVm(string title, IReadOnlyList<ReportItemVm> items)
    {
        Title = title;
        Items = items;
    }

    public string Title { get; }
    public IReadOnlyList<ReportItemVm> Items { get; }
}
