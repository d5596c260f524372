/*
 * Point-of-sale jobs as PosVm runs them through IOrderService:
 * ringing up, line edits and voids, discounts and price overrides, order details, kitchen send,
 * hold/recall, cancel/void/discard, split and merge.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Application.Customers;
using GalreVik.Application.Menu;
using GalreVik.Application.Orders;
using GalreVik.Application.Payments;
using GalreVik.Application.Printing;
using GalreVik.Domain.Cash;
using GalreVik.Domain.Common;
using GalreVik.Domain.Customers;
using GalreVik.Domain.Inventory;
using GalreVik.Domain.Kitchen;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Settings;
using GalreVik.Domain.Tables;

namespace GalreVik.Tests.Jobs;

/// <summary>
/// Exercises the point-of-sale order service through the shared Sales harness: ring-up and pricing,
/// line edits and voids, discounts and overrides, order details, kitchen send, hold and recall,
/// cancel and discard, split and merge. Each test starts its own harness and works on the totals
/// the service returns. The totals trace back to menu prices implied by the checks: a plain burger
/// at 2.000, a large burger with cheese at 2.650, a cola at 0.350 and a water at 0.200. Operations
/// that go beyond a cashier's rights first throw AuthorizationRequiredException, which names the
/// needed permission. The test then repeats the call with an approval obtained from ApproveAsync.
/// </summary>
public sealed class SalesOrderTests
{
    /// <summary>
    /// A reason code with a free-text reason, reused for every void and cancel that needs approval;
    /// the text "dropped" is what the voided line is checked to carry.
    /// </summary>
    static readonly VoidRequest Dropped = new("other", "dropped");

    [Fact]
    public async Task Ring_up_prices_from_the_menu_with_variant_modifier_barcode_and_merges_identical_lines()
    {
        await using var s = await Sales.StartAsync();
        // Large burger with cheese comes to 2.650 on the line.
        var order = await s.TakeawayAsync(Sales.Line(s.Burger, 1, s.Large, new ModifierSelection(s.Extras.Id, s.Cheese.Id)));
        // The cola is looked up by its barcode, as a scanner would do.
        var found = await s.Host.Get<IMenuService>().FindByCodeAsync("5449000000996");
        Assert.Equal(s.Cola.Id, found!.Value.Item.Id);
        order = await s.Orders.AddItemAsync(order.Id, Sales.Line(found.Value.Item));
        // The cola added by barcode and these 2 colas are identical, so they merge into one line
        // of 3: 2.650 + 3 × 0.350 = 3.700.
        order = await s.Orders.AddItemAsync(order.Id, Sales.Line(s.Cola, 2));

        Assert.Equal((OrderStatus.Open, 1, 2), (order.Status, order.QueueNumber, order.Items.Count));
        Assert.StartsWith("ORD-", order.Number);
        Assert.Equal(2.650m, order.Items[0].LineTotal);
        Assert.Equal(3, order.Items[1].Quantity);
        Assert.Equal(3.700m, order.Total);
    }

    [Fact]
    public async Task Refuses_a_missing_or_busy_table_an_out_of_stock_item_a_closed_day_and_no_open_shift()
    {
        await using var s = await Sales.StartAsync();
        // A dine-in order with no table is refused.
        await s.Refused("Err.Order.TableRequired", () => s.Orders.CreateAsync(new NewOrderRequest { Type = OrderType.DineIn }));
        var dineIn = await s.OrderAsync(OrderType.DineIn);
        Assert.Equal(TableStatus.Occupied, (await s.Store.GetAsync<DiningTable>(s.Table.Id))!.Status);
        // The table is now occupied by the first dine-in order, so a second dine-in on it is
        // refused.
        await s.Refused("Err.Table.HasOrder", () => s.OrderAsync(OrderType.DineIn));
        await s.Host.Get<IMenuService>().SetOutOfStockAsync(s.Cola.Id, true);
        await s.Refused("Err.Menu.OutOfStock", () => s.Orders.AddItemAsync(dineIn.Id, Sales.Line(s.Cola)));
        // Queue numbers keep counting across order types.
        Assert.Equal(dineIn.QueueNumber + 1, (await s.TakeawayAsync()).QueueNumber);

        // Inserting a DayClose row for the order's business date is enough to close that day to
        // new orders.
        await s.Store.TransactAsync(tx => { tx.Insert(new DayClose { BusinessDate = dineIn.BusinessDate }); return Task.CompletedTask; });
        await s.Refused("Err.Day.Closed", () => s.TakeawayAsync());
        s.OtherTerminal();
        // After OtherTerminal, creating an order is refused because no shift is open.
        await s.Refused("Err.Shift.NotOpen", () => s.TakeawayAsync());
    }

    [Fact]
    public async Task Unsent_lines_change_quantity_variant_modifiers_and_note_and_are_removed()
    {
        await using var s = await Sales.StartAsync();
        var order = await s.TakeawayAsync(Sales.Line(s.Burger), Sales.Line(s.Water));
        var (burger, water) = (order.Items[0].Id, order.Items[1].Id);
        order = await s.Orders.ChangeQuantityAsync(order.Id, burger, 2);
        // Notes are trimmed, and the variant and modifiers are re-priced: 2 × 2.650 = 5.300.
        order = await s.Orders.UpdateLineAsync(order.Id, burger, [new(s.Extras.Id, s.Cheese.Id)], " no onion ", s.Large.Id);
        // An unsent line is removed outright, with no approval needed.
        order = await s.Orders.RemoveLineAsync(order.Id, water, new VoidRequest("removed", ""));

        var line = Assert.Single(order.Items);
        Assert.Equal(("Large", "no onion", 5.300m), (line.VariantNameEn, line.Notes, line.LineTotal));
        Assert.Equal(5.300m, order.Total);
        // A quantity of 0 is refused, so a line is taken away only through RemoveLineAsync.
        await s.Refused("Err.Order.Quantity", () => s.Orders.ChangeQuantityAsync(order.Id, burger, 0));
    }

    [Fact]
    public async Task A_sent_line_is_voided_with_a_reason_and_approval_reducing_its_ticket_and_wasting_its_food()
    {
        await using var s = await Sales.StartAsync();
        await s.CashierAsync();
        // The order is sent as soon as it is rung up, so the 3 burgers are already on a kitchen
        // ticket.
        var order = (await s.Orders.SendToKitchenAsync((await s.TakeawayAsync(Sales.Line(s.Burger, 3))).Id)).Order;
        var line = order.Items[0].Id;
        // Lowering a sent line counts as a void, and a void needs a reason.
        await s.Refused("Err.Reason.Required", () => s.Orders.ChangeQuantityAsync(order.Id, line, 1, new VoidRequest(null, null)));
        // Once a line has been sent, its modifiers and notes can no longer be changed.
        await s.Refused("Err.Order.LineSent", () => s.Orders.UpdateLineAsync(order.Id, line, null!, "x"));
        var ask = await s.Refused<AuthorizationRequiredException>("Err.AuthorizationRequired",
            () => s.Orders.ChangeQuantityAsync(order.Id, line, 1, Dropped));
        Assert.Equal(["order.void_item"], ask.Permissions);

        // Going from 3 to 1 splits off a Voided line of 2 that carries the reason and the
        // approver; the remaining burger is 1 × 2.000.
        order = await s.Orders.ChangeQuantityAsync(order.Id, line, 1, Dropped, await s.ApproveAsync([.. ask.Permissions]));
        var voided = order.Items.Single(i => i.Status == OrderLineStatus.Voided);
        Assert.Equal((2m, "dropped", await s.AdminIdAsync()), (voided.Quantity, voided.VoidReason, voided.VoidAuthorizedBy));
        Assert.Equal(2.000m, order.Total);
        var ticket = (await s.Store.QueryAsync<KitchenTicket>(t => t.OrderId == order.Id)).Single();
        // The ticket is reduced to the 1 burger still wanted.
        Assert.Equal(1, ticket.Items[0].Quantity);
        var waste = (await s.Store.QueryAsync<WasteRecord>(w => w.OrderId == order.Id)).Single();
        // The 2 voided burgers are recorded as waste of the menu item.
        Assert.Equal((WasteSource.MenuItem, s.Burger.Id, 2m), (waste.Source, waste.SourceItemId, waste.Quantity));
        Assert.Equal(9.6m, (await s.Store.GetAsync<InventoryItem>(s.Beef.Id))!.Quantity);

        // Removing the last sent line also needs approval; with nothing left, the ticket is
        // cancelled.
        order = await s.Orders.RemoveLineAsync(order.Id, line, Dropped, await s.ApproveAsync("order.void_item"));
        Assert.Equal(0, order.Total);
        Assert.Equal(KitchenState.Cancelled, (await s.Store.GetAsync<KitchenTicket>(ticket.Id))!.Status);
    }

    [Fact]
    public async Task Discounts_within_the_cashiers_maximum_apply_and_larger_ones_and_price_overrides_need_approval()
    {
        await using var s = await Sales.StartAsync();
        await s.CashierAsync();
        var order = await s.TakeawayAsync(Sales.Line(s.Burger, 2), Sales.Line(s.Cola));
        var (burger, cola) = (order.Items[0].Id, order.Items[1].Id);
        // A 0.200 line discount is within the cashier's limit: 4.000 + 0.350 − 0.200 = 4.150.
        order = await s.Orders.SetLineDiscountAsync(order.Id, burger, new DiscountInfo { Kind = DiscountKind.Amount, Value = 0.200m, ReasonCode = "other" });
        Assert.Equal(4.150m, order.Total);

        var tenPercent = new DiscountInfo { Kind = DiscountKind.Percent, Value = 10, ReasonCode = "other", Reason = "Loyal" };
        // A discount with no reason is refused before the approval check.
        await s.Refused("Err.Reason.Required", () => s.Orders.SetOrderDiscountAsync(order.Id, new DiscountInfo { Kind = DiscountKind.Percent, Value = 10 }));
        // 10% is above what the cashier may give, so it needs the discount.override permission.
        var ask = await s.Refused<AuthorizationRequiredException>("Err.AuthorizationRequired", () => s.Orders.SetOrderDiscountAsync(order.Id, tenPercent));
        Assert.Equal(["discount.override"], ask.Permissions);
        order = await s.Orders.SetOrderDiscountAsync(order.Id, tenPercent, await s.ApproveAsync("discount.override"));
        // 10% of 4.150 is 0.415, leaving 3.735, and the approver is recorded on the discount.
        Assert.Equal((0.415m, 3.735m, await s.AdminIdAsync()), (order.OrderDiscountTotal, order.Total, order.Discount!.AuthorizedBy));

        ask = await s.Refused<AuthorizationRequiredException>("Err.AuthorizationRequired", () => s.Orders.OverridePriceAsync(order.Id, cola, 0.300m, "promo"));
        Assert.Equal(["price.change"], ask.Permissions);
        // Price overrides always need approval here, whatever the amount.
        order = await s.Orders.OverridePriceAsync(order.Id, cola, 0.300m, "promo", await s.ApproveAsync("price.change"));
        Assert.Equal((0.300m, 0.350m), (order.Items[1].UnitPrice, order.Items[1].PriceOverride!.OriginalPrice));
        // 4.000 − 0.200 + 0.300 = 4.100, less 10% (0.410) = 3.690; the percentage discount is
        // worked out again on the new subtotal.
        Assert.Equal(3.690m, order.Total);
    }

    [Fact]
    public async Task Details_attach_a_new_customer_guests_note_fee_priority_and_move_a_takeaway_to_a_table()
    {
        await using var s = await Sales.StartAsync();
        var customers = s.Host.Get<ICustomerService>();
        var ali = await customers.SaveAsync(new Customer { Name = "Ali", Phone = "99887766", Addresses = [new CustomerAddress { Area = "Salmiya" }] });
        // Spaces in the phone number are ignored when checking for a duplicate.
        await s.Refused("Err.Customer.DuplicatePhone", () => customers.SaveAsync(new Customer { Name = "Other", Phone = "99 88 77 66" }));
        var order = await s.OrderAsync(OrderType.Delivery, Sales.Line(s.Cola));
        order = await s.Orders.SetDetailsAsync(order.Id, new OrderDetails
        {
            SetCustomer = true, CustomerId = ali.Id, Guests = 4, Notes = " ring ", DeliveryFee = 0.500m, Priority = 5,
        });
        // The notes come back trimmed, and the priority of 5 that was sent is stored as 2.
        Assert.Equal(("Ali", "99887766", 4, "ring", 2), (order.CustomerName, order.CustomerPhone, order.Guests, order.Notes, order.Priority));
        // 0.350 cola + 0.500 delivery fee = 0.850.
        Assert.Equal(0.850m, order.Total);
        var delivery = (await s.Store.GetAsync<Delivery>(order.DeliveryId!.Value))!;
        // The delivery takes the customer's stored address, so it contains the area.
        Assert.Equal((0.500m, true), (delivery.Fee, delivery.Address.Contains("Salmiya")));

        // PosVm.SetType(DineIn) on a takeaway: a table through TransferTableAsync, then the type.
        var takeaway = await s.TakeawayAsync(Sales.Line(s.Cola));
        // The table is attached first, because a DineIn order needs a table.
        takeaway = await s.Orders.TransferTableAsync(takeaway.Id, s.Table.Id);
        takeaway = await s.Orders.SetDetailsAsync(takeaway.Id, new OrderDetails { Type = OrderType.DineIn });
        Assert.Equal((OrderType.DineIn, "T1"), (takeaway.Type, takeaway.TableLabel));
        await s.Orders.SetDetailsAsync(takeaway.Id, new OrderDetails { Type = OrderType.Takeaway });
        // Switching back to Takeaway frees the table again.
        Assert.Equal(TableStatus.Available, (await s.Store.GetAsync<DiningTable>(s.Table.Id))!.Status);
    }

    [Fact]
    public async Task Send_makes_one_ticket_per_station_printed_on_the_simulation_printer_and_a_second_send_has_nothing()
    {
        await using var s = await Sales.StartAsync();
        var order = await s.TakeawayAsync(Sales.Line(s.Burger, 2), Sales.Line(s.Cola));
        var sent = await s.Orders.SendToKitchenAsync(order.Id);
        Assert.True(s.Host.Get<GalreVik.Application.Common.ISettingsService>().Current<PosSettings>().PrintKitchenTicketsOnSend);
        // The ticket ids returned by the send are what the print call uses.
        var printed = await s.Host.Get<IPrintService>().PrintKitchenTicketsAsync(sent.TicketIds);

        var tickets = await s.Store.QueryAsync<KitchenTicket>(t => t.OrderId == order.Id);
        // The burger and the cola go to different stations, so one send makes two tickets.
        Assert.Equal(["Bar", "Grill"], tickets.Select(t => t.StationNameEn).Order());
        Assert.All(tickets, t => Assert.True(t.Printed));
        Assert.All(printed, p => Assert.True(p.Success && p.Simulated));
        Assert.Equal(KitchenState.New, sent.Order.KitchenState);
        Assert.All(sent.Order.Items, i => Assert.True(i.IsSent));
        // Every line is already marked as sent, so a second send makes no tickets.
        Assert.Empty((await s.Orders.SendToKitchenAsync(order.Id)).TicketIds);
        // An order with no lines cannot be sent.
        await s.Refused("Err.Order.Empty", async () => await s.Orders.SendToKitchenAsync((await s.TakeawayAsync()).Id));
    }

    [Fact]
    public async Task A_held_order_leaves_the_counter_and_is_recalled_with_its_lines()
    {
        await using var s = await Sales.StartAsync();
        var order = await s.TakeawayAsync(Sales.Line(s.Cola));
        // An order with no lines cannot be held.
        await s.Refused("Err.Order.Empty", async () => await s.Orders.HoldAsync((await s.TakeawayAsync()).Id));
        order = await s.Orders.HoldAsync(order.Id);
        Assert.Equal(OrderStatus.Held, order.Status);
        Assert.Equal(order.Id, (await s.Orders.GetHeldOrdersAsync()).Single().Id);
        // A held order still shows in the open-orders list, with the Held status.
        Assert.Contains(await s.Orders.GetOpenOrdersAsync(), o => o.Id == order.Id && o.Status == OrderStatus.Held);

        order = await s.Orders.RecallAsync(order.Id);
        Assert.Equal((OrderStatus.Open, 1), (order.Status, order.Items.Count));
        Assert.Empty(await s.Orders.GetHeldOrdersAsync());
        // Recalling an order that is open again is refused.
        await s.Refused("Err.Order.NotHeld", () => s.Orders.RecallAsync(order.Id));
    }

    [Fact]
    public async Task Cancel_frees_the_table_void_of_a_sent_order_needs_approval_and_an_empty_order_is_discarded()
    {
        await using var s = await Sales.StartAsync();
        await s.CashierAsync();
        var unsent = await s.OrderAsync(OrderType.DineIn, Sales.Line(s.Cola));
        // Cancelling an unsent order needs no approval, but it does need a reason.
        await s.Refused("Err.Reason.Required", () => s.Orders.CancelAsync(unsent.Id, new VoidRequest(null, null)));
        var cancelled = (await s.Orders.CancelAsync(unsent.Id, new VoidRequest("other", "Customer left"))).Order;
        Assert.Equal((OrderStatus.Cancelled, "Customer left"), (cancelled.Status, cancelled.CancelReason));
        // Cancelling a dine-in order frees its table.
        Assert.Equal(TableStatus.Available, (await s.Store.GetAsync<DiningTable>(s.Table.Id))!.Status);

        var sent = (await s.Orders.SendToKitchenAsync((await s.TakeawayAsync(Sales.Line(s.Burger))).Id)).Order;
        // Once the order has been sent, cancelling it needs approval.
        var ask = await s.Refused<AuthorizationRequiredException>("Err.AuthorizationRequired", () => s.Orders.CancelAsync(sent.Id, Dropped));
        Assert.Equal(["order.cancel.approved"], ask.Permissions);
        var voided = await s.Orders.CancelAsync(sent.Id, Dropped, await s.ApproveAsync("order.cancel.approved"));
        // A sent order ends as Voided rather than Cancelled, and its kitchen state becomes
        // Cancelled.
        Assert.Equal((OrderStatus.Voided, KitchenState.Cancelled), (voided.Order.Status, voided.Order.KitchenState));
        var print = (await s.Host.Get<IPrintService>().PrintKitchenTicketsAsync(voided.TicketIds)).Single();
        // Print.Detail holds the path of the simulated print output, and the void ticket is marked
        // VOID in it.
        Assert.Contains("VOID", File.ReadAllText(print.Detail!));

        var empty = await s.TakeawayAsync();
        await s.Orders.DiscardEmptyAsync(empty.Id);
        // A discarded empty order is kept as Cancelled with the reason "empty".
        Assert.Equal((OrderStatus.Cancelled, "empty"), ((await s.Orders.GetAsync(empty.Id)).Status, (await s.Orders.GetAsync(empty.Id)).CancelReason));
        // The sent order still has lines, so it cannot be discarded.
        await s.Refused("Err.Order.NotEmpty", () => s.Orders.DiscardEmptyAsync(sent.Id));
    }

    [Fact]
    public async Task Split_moves_a_quantity_to_a_new_order_and_a_merged_unpaid_order_can_still_be_paid()
    {
        await using var s = await Sales.StartAsync();
        var order = await s.TakeawayAsync(Sales.Line(s.Cola, 3), Sales.Line(s.Water));
        // The dictionary maps a line Id to the quantity to move: 1 of the 3 colas.
        var (kept, moved) = await s.Orders.SplitAsync(order.Id, new Dictionary<Guid, decimal> { [order.Items[0].Id] = 1 });
        // What stays is 2 × 0.350 + 0.200 water = 0.900.
        Assert.Equal((2m, 0.900m), (kept.Items[0].Quantity, kept.Total));
        Assert.Equal((1m, 0.350m, order.Id), (moved.Items.Single().Quantity, moved.Total, moved.SplitFromOrderId));
        Assert.NotEqual(kept.Number, moved.Number);
        // Moving every line's full quantity would leave the original order empty, so it is
        // refused.
        await s.Refused("Err.Order.SplitAll", () => s.Orders.SplitAsync(kept.Id, kept.Items.ToDictionary(i => i.Id, i => i.Quantity)));

        var merged = await s.Orders.MergeAsync(kept.Id, moved.Id);
        // Lines are not merged into one: 2 colas, 1 water and 1 cola give 3 items, 0.900 + 0.350 =
        // 1.250, and the order that was merged in is cancelled.
        Assert.Equal((OrderStatus.Open, 3, 1.250m), (merged.Status, merged.Items.Count, merged.Total));
        Assert.Equal(OrderStatus.Cancelled, (await s.Orders.GetAsync(moved.Id)).Status);
        // An order cannot be merged into itself.
        await s.Refused("Err.Order.MergeSame", () => s.Orders.MergeAsync(kept.Id, kept.Id));
        var paid = await s.PayAsync(merged.Id, new PaymentLine("cash", 1.250m, 1.250m));
        Assert.True(paid.Payment.FullyPaid);
    }
}
