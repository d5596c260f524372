/*
 * Exposes one modifier option as bindable text and flag properties seeded from the entity.
 * ToOption parses them and writes them back onto the same ModifierOption instance, which it
 * returns.
 */
using GalreVik.App.Infrastructure;
using GalreVik.Domain.Menu;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>One editable modifier option.</summary>
public sealed partial class OptionRowVm(ModifierOption o) : ObservableObject
{
    public ModifierOption Option { get; } = o;

    [ObservableProperty] private string _nameEn = o.NameEn;
    [ObservableProperty] private string _nameAr = o.NameAr;
    /// <summary>
    /// A zero price shows as an empty field, and ToOption turns empty back into 0.
    /// </summary>
    [ObservableProperty] private string _price = o.Price == 0m ? "" : Fmt.Number(o.Price);
    [ObservableProperty] private string _maxQuantity = o.MaxQuantity.ToString();
    [ObservableProperty] private bool _isDefault = o.IsDefault;
    [ObservableProperty] private bool _isActive = o.IsActive;
    /// <summary>
    /// Display only: ToOption never writes the ingredient text back.
    /// </summary>
    [ObservableProperty] private string _ingredientText = Loc.Instance.F("Mod.Ingredients", o.Ingredients.Count);

    /// <summary>Writes the edited values back into the entity.</summary>
    public ModifierOption ToOption()
    {
        Option.NameEn = NameEn.Trim();
        Option.NameAr = NameAr.Trim();
        // Text that does not parse saves a price of 0.
        Option.Price = Fmt.TryParseDecimal(Price, out var p) ? p : 0m;
        // Unparseable or values below 1 become 1, e.g. "0" gives 1.
        Option.MaxQuantity = int.TryParse(MaxQuantity, out var q) ? Math.Max(1, q) : 1;
        Option.IsDefault = IsDefault;
        Option.IsActive = IsActive;
        return Option;
    }
}
