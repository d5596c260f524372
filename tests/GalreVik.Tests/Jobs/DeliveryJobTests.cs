/*
 * Jobs through the services DeliveryVm and DriversDialogVm call: a delivery
 * order on the board, a driver assigned, dispatched with the amount to collect fixed, delivered
 * only once paid; drivers added, edited and deactivated.
 */
using GalreVik.Application.Customers;
using GalreVik.Application.Kitchen;
using GalreVik.Domain.Customers;
using GalreVik.Domain.Orders;

namespace GalreVik.Tests.Jobs;

public sealed class DeliveryJobTests
{
    /// <summary>
    /// Creates a customer with one default address and a delivery order for that customer. The
    /// order's card is what the tests read from the board.
    /// </summary>
    static async Task<Order> DeliveryOrderAsync(Floor f)
    {
        var customer = await f.Get<ICustomerService>().SaveAsync(new Customer
        {
            Name = "Demo Customer 1", Phone = "50000001",
            Addresses = [new CustomerAddress { Label = "Home", Area = "Salmiya", Street = "12", IsDefault = true }],
        });
        return await f.OrderAsync(null, OrderType.Delivery, customer.Id);
    }

    [Fact]
    public async Task A_delivery_is_assigned_dispatched_with_its_balance_to_collect_and_delivered_once_paid()
    {
        await using var f = await Floor.StartAsync();
        var delivery = f.Get<IDeliveryService>();
        var order = await DeliveryOrderAsync(f);
        var driver = await delivery.SaveDriverAsync(new Driver { Name = "Driver 1", Phone = "50000101" });

        // With false, the board shows only deliveries that are not yet delivered. The end of this
        // test shows delivered cards appear only with true.
        var card = Assert.Single(await delivery.GetBoardAsync(false));
        Assert.Equal((order.Id, DeliveryStatus.New, "Demo Customer 1"), (card.OrderId, card.Status, card.CustomerName));
        Assert.Contains("Salmiya", card.Address);

        // The card follows the kitchen (KitchenService.SyncOrderAsync); DeliveryVm shows Preparing in its New column.
        var sent = await f.Orders.SendToKitchenAsync(order.Id);
        await f.Get<IKitchenService>().SetStatusAsync(sent.TicketIds.Single(), KitchenState.Accepted);
        // Accepting the ticket in the kitchen moves the card from New to Preparing.
        Assert.Equal(DeliveryStatus.Preparing, Assert.Single(await delivery.GetBoardAsync(false)).Status);

        // The card Id read before the kitchen step still names the same card.
        await delivery.AssignDriverAsync(card.Id, driver.Id);
        var out_ = await delivery.SetStatusAsync(card.Id, DeliveryStatus.OutForDelivery);
        // Because the order is unpaid at dispatch, AmountToCollect is fixed at the full order
        // total.
        Assert.Equal((DeliveryStatus.OutForDelivery, "Driver 1", order.Total), (out_.Status, out_.DriverName, out_.AmountToCollect));
        // Keeps the previous check meaningful: a zero total would make it pass even if nothing had
        // been fixed.
        Assert.True(order.Total > 0);

        // Marking the card delivered is refused while the order is still unpaid.
        Assert.Equal("Err.Delivery.Unpaid", await Floor.RefusedAsync(() => delivery.SetStatusAsync(card.Id, DeliveryStatus.Delivered)));
        // DeliveryVm.Pay opens the order in the POS, which takes the payment.
        Assert.Equal(PaymentState.Paid, (await f.PayAsync(order.Id)).PaymentState);
        var done = await delivery.SetStatusAsync(card.Id, DeliveryStatus.Delivered);

        // Once delivered, nothing is left to collect.
        Assert.Equal((DeliveryStatus.Delivered, 0m), (done.Status, done.AmountToCollect));
        Assert.Empty(await delivery.GetBoardAsync(false));
        Assert.Equal(DeliveryStatus.Delivered, Assert.Single(await delivery.GetBoardAsync(true)).Status);
    }

    [Fact]
    public async Task A_delivery_is_not_dispatched_without_a_driver_nor_delivered_before_dispatch_nor_changed_once_delivered()
    {
        await using var f = await Floor.StartAsync();
        var delivery = f.Get<IDeliveryService>();
        var order = await DeliveryOrderAsync(f);
        var card = Assert.Single(await delivery.GetBoardAsync(false));

        // Dispatch is refused while no driver is assigned, whatever the payment state.
        Assert.Equal("Err.Delivery.NoDriver", await Floor.RefusedAsync(() => delivery.SetStatusAsync(card.Id, DeliveryStatus.OutForDelivery)));
        await f.PayAsync(order.Id);
        // The order is paid here, so this refusal comes from the missing dispatch and not from
        // payment.
        Assert.Equal("Err.Delivery.NotDispatched", await Floor.RefusedAsync(() => delivery.SetStatusAsync(card.Id, DeliveryStatus.Delivered)));
        // A delivery cannot be cancelled from its card. The error code points to cancelling
        // through the order instead.
        Assert.Equal("Err.Delivery.CancelViaOrder", await Floor.RefusedAsync(() => delivery.SetStatusAsync(card.Id, DeliveryStatus.Cancelled)));
        // A blank address is refused when the card's details are updated.
        Assert.Equal("Err.Delivery.Address", await Floor.RefusedAsync(() => delivery.UpdateDetailsAsync(card.Id, " ", null, null)));

        var driver = await delivery.SaveDriverAsync(new Driver { Name = "Driver 2", Phone = "50000102" });
        await delivery.AssignDriverAsync(card.Id, driver.Id);
        // Paid before dispatch: nothing to collect at the door.
        Assert.Equal(0m, (await delivery.SetStatusAsync(card.Id, DeliveryStatus.OutForDelivery)).AmountToCollect);
        await delivery.SetStatusAsync(card.Id, DeliveryStatus.Delivered);
        // Once delivered, the card refuses any change, even clearing its driver.
        Assert.Equal("Err.Delivery.Final", await Floor.RefusedAsync(() => delivery.AssignDriverAsync(card.Id, null)));
    }

    [Fact]
    public async Task A_driver_is_added_edited_and_once_deactivated_is_no_longer_offered_nor_assignable()
    {
        await using var f = await Floor.StartAsync();
        var delivery = f.Get<IDeliveryService>();
        // DriversDialogVm.Add / Edit: the form writes into the driver, then SaveDriverAsync.
        var driver = await delivery.SaveDriverAsync(new Driver { Name = "Driver 3", Phone = "50000103" });
        Assert.Contains(await delivery.GetDriversAsync(), d => d.Id == driver.Id);
        driver.VehicleNumber = "12-3456";
        driver.IsActive = false;
        await delivery.SaveDriverAsync(driver);

        // Without an argument, the driver list leaves out inactive drivers.
        Assert.DoesNotContain(await delivery.GetDriversAsync(), d => d.Id == driver.Id);
        // With true, the list includes inactive drivers, and the vehicle number edit is shown to
        // be saved.
        Assert.Equal("12-3456", Assert.Single(await delivery.GetDriversAsync(true)).VehicleNumber);
        await DeliveryOrderAsync(f);
        var card = Assert.Single(await delivery.GetBoardAsync(false));
        // An inactive driver cannot be assigned to a card.
        Assert.Equal("Err.Delivery.DriverInactive", await Floor.RefusedAsync(() => delivery.AssignDriverAsync(card.Id, driver.Id)));
        Assert.Equal("Err.Required", await Floor.RefusedAsync(() => delivery.SaveDriverAsync(new Driver { Phone = "50000104" })));
        // A three-digit phone is refused with the customer phone code, so drivers are checked by
        // the same phone rule as customers.
        Assert.Equal("Err.Customer.Phone", await Floor.RefusedAsync(() => delivery.SaveDriverAsync(new Driver { Name = "Driver 4", Phone = "123" })));
    }
}
