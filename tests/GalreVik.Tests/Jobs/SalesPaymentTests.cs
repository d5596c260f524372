/*
 * Point-of-sale jobs as PosVm, PaymentDialogVm, OrdersVm and the
 * order-details dialog run them: checkout, receipts and reprints, order search and details,
 * cancelling a payment, refunds.
 */
using GalreVik.Application.Common;
using GalreVik.Application.Customers;
using GalreVik.Application.Kitchen;
using GalreVik.Application.Orders;
using GalreVik.Application.Payments;
using GalreVik.Application.Printing;
using GalreVik.Domain.Common;
using GalreVik.Domain.Customers;
using GalreVik.Domain.Inventory;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Payments;
using GalreVik.Domain.Security;
using GalreVik.Domain.Settings;
using GalreVik.Domain.Tables;

namespace GalreVik.Tests.Jobs;

/// <summary>
/// Every test starts its own Sales fixture and disposes it through await using, so no orders,
/// payments, shifts or users carry over from one test to the next.
/// </summary>
public sealed class SalesPaymentTests
{
    /// <summary>
    /// Builds a fresh idempotency key as a GUID in "N" format, which is 32 hex digits with no
    /// hyphens; a request that reuses the same key counts as a retry of that request.
    /// </summary>
    static string NewKey() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// Turns on loyalty at 10 points per currency unit, with each point worth 0.010, so 100 points
    /// pay 1.000. It then saves a customer who starts with no points.
    /// </summary>
    static async Task<Customer> CustomerWithLoyaltyAsync(Sales s)
    {
        await s.Host.Get<ISettingsService>().SaveAsync(new LoyaltySettings { Enabled = true, PointsPerCurrencyUnit = 10, PointValue = 0.010m, MinRedeemPoints = 1 });
        return await s.Host.Get<ICustomerService>().SaveAsync(new Customer { Name = "Ali", Phone = "99887766" });
    }

    [Fact]
    public async Task Split_tender_gives_change_sends_deducts_frees_the_table_prints_opens_the_drawer_once_and_completes_later()
    {
        // The bill here is two Large burgers (2 × 2.400 = 4.800) plus a Cola (0.350), a total of
        // 5.150.
        await using var s = await Sales.StartAsync();
        var order = await s.OrderAsync(OrderType.DineIn, Sales.Line(s.Burger, 2, s.Large), Sales.Line(s.Cola));
        // Tendering 5 in cash against a 5.150 cash line is refused before any payment is recorded.
        await s.Refused("Err.Payment.TenderedLow", () => s.PayAsync(order.Id, new PaymentLine("cash", 5.150m, 5m)));
        // The other terminal has no open shift, so even a large enough tender is refused until the
        // session is pointed back at the setup's terminal.
        s.OtherTerminal();
        await s.Refused("Err.Shift.NotOpen", () => s.PayAsync(order.Id, new PaymentLine("cash", 5.150m, 6m)));
        s.OtherTerminal(false);

        var checkout = s.Host.Get<ICheckoutService>();
        // The request object is kept so it can be sent a second time below with the same
        // idempotency key. The card pays 1.000, leaving 4.150 due in cash from a tender of 5.
        var request = new PaymentRequest { OrderId = order.Id, IdempotencyKey = NewKey(), Lines = [new("card", 1.000m, Reference: "R1"), new("cash", 4.150m, 5m)] };
        var done = await checkout.CompleteAsync(request);
        // Change is 5 − 4.150 = 0.850. Only the cash tender produces change, and both lines
        // together cover the full 5.150.
        Assert.Equal((true, 0.850m, OrderStatus.Paid), (done.Payment.FullyPaid, done.Payment.Change, done.Payment.Order.Status));
        // The burger's category routes to Grill and the cola's to Bar, which gives two kitchen
        // results even though both stations share one printer.
        Assert.Equal(2, done.Kitchen.Count);
        Assert.All(done.Kitchen.Append(done.Receipt).Append(done.Drawer), o => Assert.True(o.Success && o.Simulated));
        // Beef starts at 10 kg and each Large burger's recipe uses 0.3 kg, so 10 − 2 × 0.3 = 9.4.
        Assert.Equal(9.4m, (await s.Store.GetAsync<InventoryItem>(s.Beef.Id))!.Quantity);
        Assert.Equal(TableStatus.Cleaning, (await s.Store.GetAsync<DiningTable>(s.Table.Id))!.Status);

        // Sending the same key again returns AlreadyProcessed, and the payment count below stays
        // at two, one per tender line.
        Assert.True((await checkout.CompleteAsync(request)).Payment.AlreadyProcessed);
        Assert.Equal(2, (await s.Host.Get<IPaymentService>().GetPaymentsAsync(order.Id)).Count);
        // Once kitchen work on the paid order is done, its status moves from Paid to Completed.
        await s.Host.Get<IKitchenService>().CompleteOrderAsync(order.Id);
        Assert.Equal(OrderStatus.Completed, (await s.Orders.GetAsync(order.Id)).Status);
    }

    [Fact]
    public async Task Loyalty_points_pay_part_of_the_bill_and_points_are_earned_on_the_rest()
    {
        await using var s = await Sales.StartAsync();
        var ali = await CustomerWithLoyaltyAsync(s);
        await s.Host.Get<ICustomerService>().AdjustPointsAsync(ali.Id, 100, "welcome");
        var order = await s.TakeawayAsync(Sales.Line(s.Burger));
        // 100 points at 0.010 each cover 1.000 of the 2.000 Regular burger.
        var points = new PaymentLine("loyalty", 1.000m, LoyaltyPoints: 100);
        // Points are refused while the order has no customer attached.
        await s.Refused("Err.Loyalty.NoCustomer", () => s.PayAsync(order.Id, points));
        await s.Orders.SetDetailsAsync(order.Id, new OrderDetails { SetCustomer = true, CustomerId = ali.Id });

        // Points are earned only on the 1.000 paid in cash, at 10 per unit, which gives 10.
        var done = await s.PayAsync(order.Id, points, new PaymentLine("cash", 1.000m, 1.000m));
        Assert.Equal(10, done.Payment.Order.LoyaltyPointsEarned);
        var customer = (await s.Store.GetAsync<Customer>(ali.Id))!;
        // The balance is 100 welcome points − 100 redeemed + 10 earned = 10. TotalSpent counts the
        // full 2.000, points included.
        Assert.Equal((10, 2.000m, 1), (customer.LoyaltyPoints, customer.TotalSpent, customer.OrderCount));
    }

    [Fact]
    public async Task Bill_preview_receipt_and_an_approved_reprint_marked_copy()
    {
        await using var s = await Sales.StartAsync();
        var order = await s.TakeawayAsync(Sales.Line(s.Burger));
        // The cashier signs in only after the order exists. Per CashierAsync, this user has no
        // reprint right, and that drives the approval request below.
        await s.CashierAsync();
        var print = s.Host.Get<IPrintService>();
        var bill = (await print.BuildReceiptPreviewAsync(order.Id)).ToPlainText();
        Assert.Contains("Burger", bill);
        // 2.000 is the Regular burger's price, the default variant when Line is given none.
        Assert.Contains("2.000", bill);
        Assert.True((await print.PrintReceiptAsync(order.Id)).Success);
        var done = await s.PayAsync(order.Id, new PaymentLine("cash", 2.000m, 2.000m));
        // For a simulated print, Detail is a path to the rendered output, so the file's text is
        // read back. The first receipt after payment carries no COPY mark.
        Assert.DoesNotContain("COPY", File.ReadAllText(done.Receipt.Detail!));

        // Once the order is paid, another receipt counts as a reprint and needs receipt.reprint
        // approval.
        var ask = await s.Refused<AuthorizationRequiredException>("Err.AuthorizationRequired", () => print.PrintReceiptAsync(order.Id));
        Assert.Equal(["receipt.reprint"], ask.Permissions);
        var copy = await print.PrintReceiptAsync(order.Id, await s.ApproveAsync("receipt.reprint"));
        Assert.Contains("COPY", File.ReadAllText(copy.Detail!));
        var after = await s.Orders.GetAsync(order.Id);
        // The reprint is logged as the last history event, and the print count reaches 2.
        Assert.Equal((2, "ReceiptReprinted"), (after.ReceiptPrintCount, after.History[^1].Type));
    }

    [Fact]
    public async Task Past_orders_are_found_by_date_status_and_number_with_payments_and_history_that_decodes()
    {
        await using var s = await Sales.StartAsync();
        var order = await s.TakeawayAsync(Sales.Line(s.Burger), Sales.Line(s.Cola));
        await s.Orders.SendToKitchenAsync(order.Id);
        // 2.000 burger + 0.350 cola = 2.350, which pays the first order in full. The water order
        // stays unpaid, so the Paid filter excludes it.
        await s.PayAsync(order.Id, new PaymentLine("cash", 2.350m, 2.350m));
        await s.TakeawayAsync(Sales.Line(s.Water));

        var day = order.BusinessDate;
        Assert.Equal(order.Id, (await s.Orders.SearchAsync(new OrderQuery { From = day, To = day, Status = OrderStatus.Paid })).Single().Id);
        Assert.Equal(order.Id, (await s.Orders.SearchAsync(new OrderQuery { Text = order.Number })).Single().Id);
        // The lower-cased order number still finds the order, so the lookup does not depend on
        // case.
        Assert.Equal(order.Id, (await s.Orders.FindByNumberAsync(order.Number.ToLower()))!.Id);
        Assert.Single(await s.Host.Get<IPaymentService>().GetPaymentsAsync(order.Id));
        Assert.Empty(await s.Host.Get<IRefundService>().GetRefundsAsync(order.Id));

        // OrderDetailsDialogVm shows OrderEvent.<Type> and Loc.OrderNote: OrderNote.<key>, #Type.Value as Enum.<Type>.<Value>.
        var keys = File.ReadLines(Path.Combine(AppContext.BaseDirectory, "../../../../../GalreVik.App/src/Localization/Strings.txt"))
            .Select(l => l.Split(" | ")[0].Trim()).ToHashSet();
        var history = (await s.Orders.GetAsync(order.Id)).History;
        // The recorded history must contain at least these five event types.
        Assert.Subset(history.Select(h => h.Type).ToHashSet(), new HashSet<string> { "Created", "SentToKitchen", "PaymentAdded", "Paid", "ReceiptPrinted" });
        foreach (var h in history)
        {
            Assert.Contains("OrderEvent." + h.Type, keys);
            // Only notes that start with '@' are localized. The text after '@' is a key, followed
            // by '|'-separated arguments, and arguments that start with '#' name an enum value.
            if (h.Note is not ['@', ..] note) continue;
            var parts = note[1..].Split('|');
            Assert.Contains("OrderNote." + parts[0], keys);
            Assert.All(parts.Skip(1).Where(a => a.StartsWith('#')), a => Assert.Contains("Enum." + a[1..], keys));
        }

        await s.Host.AddUserAsync("waiter", "Waiter123", SystemRoles.Waiter);
        await s.Host.SignInAsync("waiter", "Waiter123");
        // The waiter role lacks the right to search orders, so the search is refused as a
        // permission failure rather than sent for approval.
        await s.Refused<PermissionDeniedException>("Err.Permission", () => s.Orders.SearchAsync(new OrderQuery()));
    }

    [Fact]
    public async Task An_approved_cancel_takes_a_partial_payment_back_and_a_paid_order_needs_a_refund()
    {
        await using var s = await Sales.StartAsync();
        var order = await s.TakeawayAsync(Sales.Line(s.Burger));
        var part = await s.PayAsync(order.Id, new PaymentLine("cash", 1.000m, 1.000m));
        // Paying 1.000 of the 2.000 burger leaves a balance of 1.000.
        Assert.Equal((false, PaymentState.PartiallyPaid, 1.000m), (part.Payment.FullyPaid, part.Payment.Order.PaymentState, part.Payment.Order.Balance));

        await s.CashierAsync();
        var payments = s.Host.Get<IPaymentService>();
        var id = part.Payment.Payments.Single().Id;
        // A blank reason is refused before any approval is asked for.
        await s.Refused("Err.Reason.Required", () => payments.CancelPaymentAsync(id, " "));
        var ask = await s.Refused<AuthorizationRequiredException>("Err.AuthorizationRequired", () => payments.CancelPaymentAsync(id, "wrong amount"));
        Assert.Equal(["payment.cancel"], ask.Permissions);
        var back = await payments.CancelPaymentAsync(id, "wrong amount", await s.ApproveAsync("payment.cancel"));
        // Cancelling the only payment brings the paid amount back to 0 and the state back to
        // Unpaid. The payment stays on record with status Cancelled.
        Assert.Equal((0m, PaymentState.Unpaid), (back.PaidAmount, back.PaymentState));
        Assert.Equal(PaymentStatus.Cancelled, (await payments.GetPaymentsAsync(order.Id)).Single().Status);

        var full = await s.PayAsync(order.Id, new PaymentLine("cash", 2.000m, 2.000m));
        // A payment that settled the order can no longer be cancelled and has to go through a
        // refund.
        await s.Refused("Err.Payment.UseRefund", () => payments.CancelPaymentAsync(full.Payment.Payments[0].Id, "late"));
    }

    [Fact]
    public async Task An_approved_cash_refund_returns_line_tax_and_fee_reverses_points_restocks_and_prints_a_slip()
    {
        await using var s = await Sales.StartAsync();
        await s.Host.Get<ISettingsService>().SaveAsync(new TaxSettings { Enabled = true, DefaultRate = 5 });
        var ali = await CustomerWithLoyaltyAsync(s);
        // The bill is two Regular burgers (4.000) plus 5% tax (0.200) and a 0.800 delivery fee,
        // which gives the 5.000 paid below.
        var order = await s.OrderAsync(OrderType.Delivery, Sales.Line(s.Burger, 2));
        await s.Orders.SetDetailsAsync(order.Id, new OrderDetails { SetCustomer = true, CustomerId = ali.Id, DeliveryFee = 0.800m });
        order = (await s.PayAsync(order.Id, new PaymentLine("cash", 5.000m, 5.000m))).Payment.Order;
        // 5.000 paid × 10 points per unit = 50 points, so tax and the fee earn points too.
        Assert.Equal(50, order.LoyaltyPointsEarned);

        var refunds = s.Host.Get<IRefundService>();
        var burger = order.Items[0].Id;
        // Asking to refund 3 of the 2 burgers ordered is refused. Preview is synchronous, so
        // Task.Run wraps it in a task for Refused.
        await s.Refused("Err.Refund.Quantity", () => Task.Run(() => refunds.Preview(order, new Dictionary<Guid, decimal> { [burger] = 3 }, false, 0)));
        // The fee refunded so far is passed in, which leaves the whole 0.800 fee refundable on
        // this first refund.
        var preview = refunds.Preview(order, new Dictionary<Guid, decimal> { [burger] = 1 }, true, await refunds.DeliveryFeeRefundedAsync(order.Id));
        // One burger gives 2.000 + 0.100 tax (5%) + 0.800 fee = 2.900.
        Assert.Equal((2.900m, 0.100m, 0.800m), (preview.Amount, preview.Tax, preview.DeliveryFee));

        await s.CashierAsync();
        var request = new RefundRequest
        {
            OrderId = order.Id, Lines = new() { [burger] = 1 }, IncludeDeliveryFee = true, MethodCode = "cash",
            ReasonCode = "other", Reason = "Cold", ReturnToStock = true, IdempotencyKey = NewKey(),
        };
        s.OtherTerminal();
        await s.Refused("Err.Shift.NotOpen", () => refunds.RefundAsync(request));
        s.OtherTerminal(false);
        var ask = await s.Refused<AuthorizationRequiredException>("Err.AuthorizationRequired", () => refunds.RefundAsync(request));
        Assert.Equal(["refund.execute", "return.execute"], ask.Permissions);
        // The approval covers exactly the permissions the refusal listed.
        var done = await refunds.RefundAsync(request, await s.ApproveAsync([.. ask.Permissions]));

        // 2.900 refunded × 10 points = 29 points reversed.
        Assert.Equal((2.900m, 0.100m, 0.800m, 29, true), (done.Refund.Amount, done.Refund.TaxAmount, done.Refund.DeliveryFeeAmount, done.Refund.LoyaltyPointsReversed, done.OpenDrawer));
        Assert.Equal((RefundState.Partial, 2.900m), (done.Order.RefundState, done.Order.RefundedAmount));
        // The customer had 50 points, and 50 − 29 = 21.
        Assert.Equal(21, (await s.Store.GetAsync<Customer>(ali.Id))!.LoyaltyPoints);
        // Two Regular burgers used 2 × 0.2 kg, leaving 9.6. Returning one to stock adds back 0.2,
        // giving 9.8.
        Assert.Equal(9.8m, (await s.Store.GetAsync<InventoryItem>(s.Beef.Id))!.Quantity);
        var slip = await s.Host.Get<IPrintService>().PrintRefundAsync(done.Refund.Id);
        Assert.True(slip.Success && slip.Simulated);
        Assert.Contains(done.Refund.Number, File.ReadAllText(slip.Detail!));
    }
}
