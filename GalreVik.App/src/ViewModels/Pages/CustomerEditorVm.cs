/*
 * Edits one customer's contact details and saved addresses in a single dialog, and saves them in
 * one service call. The constructor copies the customer's fields into bindable properties and
 * wraps each address in an AddressRowVm row. Save writes the edited values back onto a private
 * copy, rebuilds the address list from the rows, calls the customer service, and closes the
 * dialog with true only if that call succeeds.
 */
using System.Collections.ObjectModel;
using GalreVik.App.Infrastructure;
using GalreVik.Application.Common;
using GalreVik.Application.Customers;
using GalreVik.Domain.Customers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>Create/edit a customer and every saved address of it, inline.</summary>
public sealed partial class CustomerEditorVm : DialogVm
{
    private readonly Customer _customer;
    private readonly ICustomerService _customers = Ui.Services.GetRequiredService<ICustomerService>();

    public override double DialogWidth => 760;

    [ObservableProperty] private string _name;
    [ObservableProperty] private string _phone;
    [ObservableProperty] private string _phone2;
    [ObservableProperty] private string _email;
    [ObservableProperty] private string _notes;
    [ObservableProperty] private bool _isActive;

    /// <summary>The saved addresses (editable rows).</summary>
    public ObservableCollection<AddressRowVm> Addresses { get; } = [];

    /// <summary>Prepares an editor over a copy of the customer.</summary>
    public CustomerEditorVm(Customer customer)
    {
        // Working on a clone leaves the caller's customer untouched when the dialog is cancelled
        // or the save fails.
        _customer = Json.Clone(customer);
        Title = L.T(customer.Name.Length == 0 ? "Cust.Add" : "Common.Edit");
        _name = _customer.Name;
        _phone = _customer.Phone;
        _phone2 = _customer.Phone2 ?? "";
        _email = _customer.Email ?? "";
        _notes = _customer.Notes ?? "";
        _isActive = _customer.IsActive;
        foreach (var a in _customer.Addresses) Addresses.Add(new AddressRowVm(a));
    }

    /// <summary>Adds a blank address row; the first one becomes the default.</summary>
    [RelayCommand]
    private void AddAddress() =>
        Addresses.Add(new AddressRowVm(new CustomerAddress { Label = L.T("Customer.Home"), IsDefault = Addresses.Count == 0 }));

    [RelayCommand]
    private void RemoveAddress(AddressRowVm row) => Addresses.Remove(row);

    /// <summary>Saves the customer and its addresses; the service drops empty rows and keeps one default.</summary>
    [RelayCommand]
    private async Task Save()
    {
        Error = null;
        try
        {
            _customer.Name = Name;
            _customer.Phone = Phone;
            _customer.Phone2 = string.IsNullOrWhiteSpace(Phone2) ? null : Phone2.Trim();
            _customer.Email = string.IsNullOrWhiteSpace(Email) ? null : Email.Trim();
            _customer.Notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim();
            _customer.IsActive = IsActive;
            _customer.Addresses = [.. Addresses.Select(a => a.ToAddress())];
            await _customers.SaveAsync(_customer);
            Close(true);
        }
        catch (Exception ex) { Error = Ui.ErrorText(ex); }
    }
}
