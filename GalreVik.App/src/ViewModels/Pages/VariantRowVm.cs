/*
 * VariantRowVm mirrors one ItemVariant as observable editable fields. The constructor copies
 * values in, turning null Sku/Barcode into empty text and some zero amounts into blank text.
 * ToVariant writes the edited values back into that same ItemVariant and returns it, turning blank
 * codes back into null.
 */
using GalreVik.App.Infrastructure;
using GalreVik.Application.Menu;
using GalreVik.Domain.Menu;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>One row of the variant grid. Price/cost stay strings while editing so the user
/// can type intermediate values — parsed when the row is turned back into a variant.</summary>
public sealed partial class VariantRowVm : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string _nameEn;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string _nameAr;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string _price;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string _cost;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string _sku;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string _barcode;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool _isDefault;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool _isActive;

    public ItemVariant Variant { get; }

    public VariantRowVm(ItemVariant v)
    {
        Variant = v;
        _nameEn = v.NameEn; _nameAr = v.NameAr;
        // Price is blank only for a zero-priced variant with no English name. A named variant
        // priced 0 shows a formatted zero. Cost is blank whenever it is zero.
        _price = v.Price == 0 && v.NameEn.Length == 0 ? "" : Fmt.Number(v.Price);
        _cost = v.Cost == 0 ? "" : Fmt.Number(v.Cost);
        _sku = v.Sku ?? ""; _barcode = v.Barcode ?? "";
        _isDefault = v.IsDefault; _isActive = v.IsActive;
    }

    public ItemVariant ToVariant()
    {
        // Mutates the wrapped Variant in place rather than building a new one.
        Variant.NameEn = NameEn.Trim();
        Variant.NameAr = NameAr.Trim();
        // Empty or unparsable text becomes 0. For example, "" or "abc" gives 0, and an unnamed row
        // then shows blank again on the next load.
        Variant.Price = Fmt.TryParseDecimal(Price, out var p) ? p : 0;
        Variant.Cost = Fmt.TryParseDecimal(Cost, out var c) ? c : 0;
        Variant.Sku = string.IsNullOrWhiteSpace(Sku) ? null : Sku.Trim();
        Variant.Barcode = string.IsNullOrWhiteSpace(Barcode) ? null : Barcode.Trim();
        Variant.IsDefault = IsDefault;
        Variant.IsActive = IsActive;
        return Variant;
    }
}
