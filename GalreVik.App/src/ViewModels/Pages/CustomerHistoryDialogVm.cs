/*
 * Shows one customer's orders and loyalty point movements, read-only. The constructor starts the
 * load without awaiting it; a failed load is shown through Error. Opening an order shows the order
 * details dialog.
 */
using System.Collections.ObjectModel;
using GalreVik.App.Infrastructure;
using GalreVik.App.ViewModels.Dialogs;
using GalreVik.Application.Customers;
using GalreVik.Domain.Customers;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>A customer's order history and points ledger.</summary>
public sealed partial class CustomerHistoryDialogVm : DialogVm
{
    private readonly ICustomerService _customers = Ui.Services.GetRequiredService<ICustomerService>();

    public CustomerHistoryDialogVm(Customer customer)
    {
        Customer = customer;
        Title = customer.Name;
        _ = LoadAsync();
    }

    public Customer Customer { get; }
    public ObservableCollection<OrderSummaryVm> Orders { get; } = new();
    public ObservableCollection<LoyaltyTransaction> Points { get; } = new();
    public override double DialogWidth => 760;

    private async Task LoadAsync()
    {
        try
        {
            foreach (var o in await _customers.GetOrdersAsync(Customer.Id)) Orders.Add(new OrderSummaryVm(o));
            foreach (var p in await _customers.GetLoyaltyAsync(Customer.Id)) Points.Add(p);
        }
        catch (Exception ex) { Error = Ui.ErrorText(ex); }
    }

    [RelayCommand]
    private Task OpenOrder(OrderSummaryVm order) => Ui.ShowAsync(new OrderDetailsDialogVm(order.Order.Id));
}
