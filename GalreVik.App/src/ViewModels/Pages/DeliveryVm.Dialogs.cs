/*
 * Lets the user browse drivers and add or edit one through a generic form dialog, reloading the
 * list after each confirmed save. The delivery service is resolved from the app's service
 * container when the dialog is created, and the constructor starts loading without awaiting it.
 * Add and Edit both go through EditAsync, which writes form values back into the driver only
 * inside the dialog's save callback.
 */
using System.Collections.ObjectModel;
using GalreVik.App.Infrastructure;
using GalreVik.Domain.Customers;
using CommunityToolkit.Mvvm.Input;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>
/// Driver management (list, add, edit, toggle active) modal. Drivers are soft-deleted
/// via IsActive, so the list keeps inactive ones marked.
/// </summary>
public sealed partial class DriversDialogVm : DialogVm
{
    /// <summary>
    /// Resolved through the container and a cast rather than a constructor parameter, so the dialog
    /// can be created with new, as ManageDrivers on the delivery board does.
    /// </summary>
    private readonly Application.Customers.IDeliveryService _delivery =
        (Application.Customers.IDeliveryService)Ui.Services.GetService(typeof(Application.Customers.IDeliveryService));

    public ObservableCollection<Driver> Drivers { get; } = new();

    public DriversDialogVm()
    {
        Title = L.T("Delivery.Drivers");
        // Not awaited, so the dialog can appear with an empty list until the first load completes.
        _ = LoadAsync();
    }

    public override double DialogWidth => 640;

    private async Task LoadAsync()
    {
        Drivers.Clear();
        foreach (var d in await _delivery.GetDriversAsync(true))
        {
            Drivers.Add(d);
        }
    }

    [RelayCommand]
    private Task Add() => EditAsync(new Driver());

    [RelayCommand]
    private Task Edit(Driver driver) => EditAsync(driver);

    private async Task EditAsync(Driver driver)
    {
        var form = new FormVm();
        var name = form.Add(new TextFieldVm { Label = L.T("Common.Name"), Required = true, Value = driver.Name });
        var phone = form.Add(new TextFieldVm { Label = L.T("Col.Phone"), Required = true, Value = driver.Phone, LeftToRight = true });
        var vehicle = form.Add(new TextFieldVm { Label = L.T("Delivery.Vehicle"), Value = driver.VehicleNumber ?? "" });
        var active = form.Add(new BoolFieldVm { Label = L.T("Common.Active"), Value = driver.IsActive });
        var ok = await Ui.ShowAsync(new FormDialogVm(L.T("Delivery.Driver"), form, () =>
        {
            // These assignments sit in the save callback, not before ShowAsync, so the driver
            // object changes only if FormDialogVm invokes it; vehicle takes Trimmed while name and
            // phone take Value as entered.
            driver.Name = name.Value;
            driver.Phone = phone.Value;
            driver.VehicleNumber = vehicle.Trimmed;
            driver.IsActive = active.Value;
            return _delivery.SaveDriverAsync(driver);
        }, width: 520));
        // The dialog returns false or null when the form is not saved, and neither one triggers a
        // reload.
        if (ok is true)
        {
            await LoadAsync();
        }
    }
}
