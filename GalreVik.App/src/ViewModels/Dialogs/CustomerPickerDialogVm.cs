/*
 * Lets the cashier pick an existing customer or create one, and closes the dialog with that
 * customer as its result. Search runs once when the dialog opens and again on every Query change.
 * Each run clears Results and refills it from the service. Picking or saving closes the dialog,
 * while failures are shown through Error instead of being thrown.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using GalreVik.Application.Customers;
using GalreVik.App.Infrastructure;
using GalreVik.Domain.Customers;

namespace GalreVik.App.ViewModels.Dialogs;

/// <summary>Search/pick a customer, or create a new one on the spot (name/phone).</summary>
public sealed partial class CustomerPickerDialogVm : DialogVm
{
    private readonly ICustomerService _customers = Ui.Services.GetRequiredService<ICustomerService>();

    public ObservableCollection<Customer> Results { get; } = new();

    [ObservableProperty] private string _query = "";
    [ObservableProperty] private Customer? _selected;
    [ObservableProperty] private bool _creating;
    [ObservableProperty] private string _newName = "";
    [ObservableProperty] private string _newPhone = "";
    [ObservableProperty] private string _area = "";
    [ObservableProperty] private string _block = "";
    [ObservableProperty] private string _street = "";
    [ObservableProperty] private string _building = "";
    [ObservableProperty] private string _directions = "";

    public CustomerPickerDialogVm()
    {
        Title   = L.T("Pos.ChooseCustomer");
        // Runs without being awaited; SearchAsync catches its own failures into Error.
        _ = SearchAsync();
    }

    public override double DialogWidth => 640;

    partial void OnQueryChanged(string value) => _ = SearchAsync();

    private async Task SearchAsync()
    {
        try
        {
            var rows = await _customers.SearchAsync(Query);
            Results.Clear();
            // Shows at most 60 matches; with 200 matches, only the first 60 in service order
            // appear.
            foreach (var c in rows.Take(60)) Results.Add(c);
        }
        catch (Exception ex) { Error = Ui.ErrorText(ex); }
    }

    [RelayCommand]
    private void Pick(Customer? customer)
    {
        // A customer passed as the command parameter wins over Selected; if both are null, nothing
        // happens.
        var chosen = customer ?? Selected;
        if (chosen is not null) Close(chosen);
    }

    [RelayCommand]
    private void StartCreate()
    {
        // A query containing any digit, such as "Ali 5", goes to NewPhone; otherwise it goes to
        // NewName.
        Creating = true;
        // Pre-fill with whatever the cashier typed earlier.
        if (Query.Any(char.IsDigit)) NewPhone = Query.Trim(); else NewName = Query.Trim();
    }

    [RelayCommand]
    private async Task Create()
    {
        // Clears the message from an earlier failed attempt before retrying.
        Error = null;
        try
        {
            var c = new Customer { Name = NewName, Phone = NewPhone };
            // Building alone does not create an address; one of the other four fields must be
            // filled.
            if (!string.IsNullOrWhiteSpace(Area) || !string.IsNullOrWhiteSpace(Block)
                || !string.IsNullOrWhiteSpace(Street) || !string.IsNullOrWhiteSpace(Directions))
            {
                c.Addresses.Add(new CustomerAddress
                {
                    Label = L.T("Customer.Home"),
                    Area = Area, Block = Block, Street = Street,
                    Building = Building, Directions = Directions, IsDefault = true,
                });
            }
            var saved = await _customers.SaveAsync(c);
            // Returns the customer given back by SaveAsync, not the local object.
            Close(saved);
        }
        catch (Exception ex) { Error = Ui.ErrorText(ex); }
    }
}
