/*
 * Holds editable copies of one address's fields and writes them back into the same wrapped object
 * when ToAddress is called.
 */
using GalreVik.Domain.Customers;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>
/// One address in the address editor — every component optional.
/// Wraps a <see cref="CustomerAddress"/>.
/// </summary>
public sealed partial class AddressRowVm : ObservableObject
{
    public CustomerAddress Address { get; }

    [ObservableProperty] private string _label;
    [ObservableProperty] private string _area;
    [ObservableProperty] private string _block;
    [ObservableProperty] private string _street;
    [ObservableProperty] private string _avenue;
    [ObservableProperty] private string _building;
    [ObservableProperty] private string _floor;
    [ObservableProperty] private string _apartment;
    [ObservableProperty] private string _directions;
    [ObservableProperty] private bool _isDefault;

    public AddressRowVm(CustomerAddress a)
    {
        Address = a;
        // Null parts become empty strings so text boxes bind to non-null values, while Label is
        // copied as is.
        _label = a.Label;
        _area = a.Area ?? "";
        _block = a.Block ?? "";
        _street = a.Street ?? "";
        _avenue = a.Avenue ?? "";
        _building = a.Building ?? "";
        _floor = a.Floor ?? "";
        _apartment = a.Apartment ?? "";
        _directions = a.Directions ?? "";
        _isDefault = a.IsDefault;
    }

    /// <summary>
    /// Blank or whitespace-only input is stored as null and anything else is trimmed, so "  12 "
    /// becomes "12".
    /// </summary>
    private static string? N(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    /// <summary>
    /// Mutates and returns the wrapped Address instead of building a new one, so holders of that
    /// object already see the edits. Label is trimmed but never turned into null.
    /// </summary>
    public CustomerAddress ToAddress()
    {
        Address.Label = Label.Trim();
        Address.Area = N(Area);
        Address.Block = N(Block);
        Address.Street = N(Street);
        Address.Avenue = N(Avenue);
        Address.Building = N(Building);
        Address.Floor = N(Floor);
        Address.Apartment = N(Apartment);
        Address.Directions = N(Directions);
        Address.IsDefault = IsDefault;
        return Address;
    }
}
