/*
 * Wraps one search hit for the command palette: title and subtitle pass straight through, the kind
 * becomes a localized label, and the kind also picks an icon glyph. The label key is "Search."
 * plus the enum name, so SearchKind.Supplier looks up "Search.Supplier", and every kind needs a
 * matching resource entry.
 */
using GalreVik.Application.Reports;
using GalreVik.App.Infrastructure;

namespace GalreVik.App.ViewModels;

/// <summary>
/// One command-palette row. Bound as data only — the palette
/// template renders it, this just localises and picks an icon.
/// </summary>
public sealed class SearchHitVm
{
    /// <summary>
    /// Keeps the hit as given; every display property reads through it on each access, so nothing
    /// is cached here.
    /// </summary>
    public SearchHitVm(SearchHit hit) => Hit = hit;

    /// <summary>
    /// Both Kind and Icon switch on this hit's Kind, and any kind with no listed case gets the
    /// last, default glyph.
    /// </summary>
    public SearchHit Hit { get; }

    /// <summary>
    /// Localised category label shown to the right of every row,
    /// so a mixed result list is scannable at a glance.
    /// </summary>
    public string Kind => Loc.Instance.T("Search." + Hit.Kind);

    public string Title => Hit.Title;
    public string Subtitle => Hit.Subtitle;

    /// <summary>Segoe MDL2 glyph per record kind.</summary>
    public string Icon => Hit.Kind switch
    {
        SearchKind.Order or SearchKind.Refund or SearchKind.PurchaseInvoice => "\uE8FD",
        SearchKind.Supplier => "\uE7A7",
        SearchKind.MenuItem or SearchKind.InventoryItem => "\uE7B8",         // Package
        SearchKind.Customer => "\uE77B",     // Contact
        _ => "\uE8A5"
    };
}
