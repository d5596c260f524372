/*
 * Wraps a menu category as a selectable tile. A category with an empty id is exposed with a null
 * Id and always shows the default colour.
 */
using GalreVik.App.Infrastructure;
using GalreVik.Domain.Menu;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalreVik.App.ViewModels.Pages;

public sealed partial class CategoryTileVm : ObservableObject
{
    const string DefaultColor = "#455A64";

    readonly string? _fallbackColor;

    public CategoryTileVm(MenuCategory category, string? fallbackColor = null)
    {
        _fallbackColor = fallbackColor;
        Category = category;
    }

    public MenuCategory Category { get; }

    public Guid? Id => Category.Id == Guid.Empty ? null : Category.Id;

    public string Name => Loc.Instance.Name(Category.NameEn, Category.NameAr);

    /// <summary>
    /// The colour comes from the category's own value first, then the fallback passed in, then the
    /// default.
    /// </summary>
    public string Color
    {
        get
        {
            if (Category.Id == Guid.Empty) return DefaultColor;
            if (!string.IsNullOrWhiteSpace(Category.Color)) return Category.Color;
            return _fallbackColor ?? DefaultColor;
        }
    }

    [ObservableProperty] bool _isSelected;
}
