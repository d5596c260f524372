/*
 * Jobs: purchase orders, receiving, supplier invoices and payments, supplier
 * returns and the supplier statement, run through IPurchasingService as the purchasing pages call it.
 */
using GalreVik.Application.Cash;
using GalreVik.Application.Purchasing;
using GalreVik.Domain.Common;
using GalreVik.Domain.Cash;
using GalreVik.Domain.Inventory;
using GalreVik.Domain.Purchasing;
using GalreVik.Application.Abstractions;

namespace GalreVik.Tests.Jobs;

/// <summary>
/// Drives the purchasing service end to end on a fresh test host per test: an order is drafted,
/// received in part or in full, invoiced from its receipts or directly, paid by bank or from the
/// cash drawer, cancelled or returned, and finally netted in the supplier statement. DraftAsync and
/// ReceiveAsync build the shared starting point. Refused captures the BusinessException so each
/// refusal is checked by its error code rather than its message. Each test reads stored state back
/// through the service or the data store, so what it checks is what was saved, not only what a call
/// returned.
/// </summary>
public sealed class PurchasingTests
{
    /// <summary>A draft order to the meat supplier: beef 10 KG at 2.800.</summary>
    static async Task<(IPurchasingService Svc, InventoryItem Beef, PurchaseOrder Order)> DraftAsync(TestHost host)
    {
        // The service, the supplier and the beef item all come from the same host, so every later
        // call in the test sees the same store.
        var svc = host.Get<IPurchasingService>();
        var supplier = await host.SupplierAsync();
        var beef = await host.StockItemAsync("Beef");
        // One line of 10 at 2.8, which gives the 28.000 total checked by the first test.
        var order = await svc.SaveOrderAsync(new PurchaseOrder
        {
            SupplierId = supplier.Id, Date = DateOnly.FromDateTime(DateTime.Today), Lines = [BackOfficeSetup.Line(beef, 10, 2.8m)],
        });
        return (svc, beef, order);
    }

    /// <summary>Receives <paramref name="qty"/> of the order's line, as the Receive dialog sends it (line Id kept).</summary>
    static Task<GoodsReceipt> ReceiveAsync(IPurchasingService svc, PurchaseOrder order, decimal qty, string? invoiceNo = null)
    {
        // Only the first order line is received; the draft has exactly one line.
        var line = order.Lines[0];
        // The line Id is copied from the order line so the service can add the quantity to that
        // line's ReceivedQuantity; without it the receipt would not be counted against the order.
        return svc.ReceiveAsync(new ReceiveRequest
        {
            PurchaseOrderId = order.Id, SupplierId = order.SupplierId, Date = DateOnly.FromDateTime(DateTime.Today),
            SupplierInvoiceNumber = invoiceNo,
            Lines = [new PurchaseLine { Id = line.Id, ItemId = line.ItemId, UnitCode = line.UnitCode, Quantity = qty, UnitCost = line.UnitCost }],
        });
    }

    /// <summary>
    /// Assert.ThrowsAsync matches the exact exception type, so a subclass of BusinessException
    /// would fail here; the caught exception is returned so its Code can be compared.
    /// </summary>
    static async Task<BusinessException> Refused(Func<Task> act) => await Assert.ThrowsAsync<BusinessException>(act);

    [Fact]
    public async Task Order_is_drafted_then_marked_ordered_and_no_longer_editable()
    {
        await using var host = await TestHost.StartAsync();
        var (svc, _, order) = await DraftAsync(host);
        Assert.Equal((28.000m, PurchaseOrderStatus.Draft), (order.Total, order.Status));
        Assert.StartsWith("PO-", order.Number);

        // Once the order is Ordered, saving it again is refused as not a draft, yet it can still
        // move to Cancelled.
        var sent = await svc.SetOrderStatusAsync(order.Id, PurchaseOrderStatus.Ordered);
        Assert.Equal(PurchaseOrderStatus.Ordered, sent.Status);
        Assert.Equal("Err.Purchase.NotDraft", (await Refused(() => svc.SaveOrderAsync(sent))).Code);
        Assert.Equal(PurchaseOrderStatus.Cancelled, (await svc.SetOrderStatusAsync(order.Id, PurchaseOrderStatus.Cancelled)).Status);
    }

    [Theory] // the page's Cancel / Close / Mark-ordered buttons on a state that does not allow them
    [InlineData(PurchaseOrderStatus.Received)]  // Close of an order nothing was received on
    [InlineData(PurchaseOrderStatus.Draft)]     // not a status the page can ask for
    public async Task Order_status_change_not_allowed_is_refused(PurchaseOrderStatus status)
    {
        await using var host = await TestHost.StartAsync();
        var (svc, _, order) = await DraftAsync(host);
        // Both the Received and the Draft targets are refused with the same code while the order
        // is still a draft.
        Assert.Equal("Err.Purchase.Status", (await Refused(() => svc.SetOrderStatusAsync(order.Id, status))).Code);
    }

    [Fact] // Mistake: no supplier chosen
    public async Task Order_without_supplier_is_refused()
    {
        await using var host = await TestHost.StartAsync();
        var beef = await host.StockItemAsync("Beef");
        // The order has a line but no SupplierId, and that alone is enough to refuse it.
        var e = await Refused(() => host.Get<IPurchasingService>().SaveOrderAsync(new PurchaseOrder { Lines = [BackOfficeSetup.Line(beef, 1, 1)] }));
        Assert.Equal("Err.Supplier.Required", e.Code);
    }

    [Fact]
    public async Task Receiving_part_of_an_order_brings_stock_in_and_leaves_it_partial_until_closed()
    {
        await using var host = await TestHost.StartAsync();
        var (svc, beef, order) = await DraftAsync(host);
        await svc.SetOrderStatusAsync(order.Id, PurchaseOrderStatus.Ordered);
        // 6 of the 10 ordered at 2.8 gives a receipt total of 16.800; with no supplier invoice
        // number given, no invoice is linked.
        var receipt = await ReceiveAsync(svc, order, 6);

        Assert.Equal((16.800m, (Guid?)null), (receipt.Total, receipt.PurchaseInvoiceId));
        var stored = (await svc.GetOrdersAsync()).Single();
        Assert.Equal((PurchaseOrderStatus.Partial, 6m), (stored.Status, stored.Lines[0].ReceivedQuantity));
        var item = await host.Get<IDataStore>().GetRequiredAsync<InventoryItem>(beef.Id);
        // With nothing in stock before, the first receipt sets both the average cost and the last
        // purchase cost to the receipt's unit cost.
        Assert.Equal((6m, 2.8m, 2.8m), (item.Quantity, item.AverageCost, item.LastPurchaseCost));

        // 6 received plus 5 more is 11, which is over the 10 ordered, so the whole receipt is
        // refused.
        Assert.Equal("Err.Purchase.OverReceive", (await Refused(() => ReceiveAsync(svc, stored, 5))).Code);
        // A Partial order can be closed as Received by hand even though 4 are still outstanding.
        Assert.Equal(PurchaseOrderStatus.Received, (await svc.SetOrderStatusAsync(order.Id, PurchaseOrderStatus.Received)).Status);
    }

    [Fact] // The rest of the order closes it
    public async Task Receiving_the_rest_marks_the_order_received()
    {
        await using var host = await TestHost.StartAsync();
        var (svc, _, order) = await DraftAsync(host);
        await ReceiveAsync(svc, order, 4);
        // The stored order is re-read before the second receipt; 4 + 6 reaches the ordered 10, so
        // no manual close is needed.
        await ReceiveAsync(svc, (await svc.GetOrdersAsync()).Single(), 6);
        Assert.Equal(PurchaseOrderStatus.Received, (await svc.GetOrdersAsync()).Single().Status);
    }

    [Fact] // Average cost and an expiry lot
    public async Task Direct_receipt_updates_average_cost_and_opens_a_lot_with_expiry()
    {
        await using var host = await TestHost.StartAsync();
        var svc = host.Get<IPurchasingService>();
        var supplier = await host.SupplierAsync();
        var milk = await host.StockItemAsync("Milk", trackExpiry: true);
        var expiry = DateOnly.FromDateTime(DateTime.Today).AddDays(10);
        // A receipt with no PurchaseOrderId and a line with no Id, so it is not tied to any order.
        Task Receive(decimal qty, decimal cost) => svc.ReceiveAsync(new ReceiveRequest
        {
            SupplierId = supplier.Id,
            Lines = [new PurchaseLine { ItemId = milk.Id, Quantity = qty, UnitCost = cost, ExpiryDate = expiry, BatchNo = "B1" }],
        });
        await Receive(10, 2);
        await Receive(5, 3.2m);

        var store = host.Get<IDataStore>();
        var item = await store.GetRequiredAsync<InventoryItem>(milk.Id);
        // Weighted average: (10 × 2 + 5 × 3.2) / 15 = 36 / 15 = 2.4.
        Assert.Equal((15m, 2.4m), (item.Quantity, item.AverageCost));
        var lots = await store.QueryAsync<StockLot>(l => l.ItemId == milk.Id);
        // Each receipt opens its own lot, even though both carry the same expiry date and batch
        // number.
        Assert.Equal(2, lots.Count);
        Assert.All(lots, l => Assert.Equal((expiry, "B1"), (l.ExpiryDate, l.BatchNo)));
    }

    [Fact]
    public async Task Invoice_from_receipt_is_paid_in_part_then_from_the_drawer()
    {
        await using var host = await TestHost.StartAsync();
        var (svc, _, order) = await DraftAsync(host);
        var receipt = await ReceiveAsync(svc, order, 6, "S-100");
        var invoice = await svc.CreateInvoiceAsync(new InvoiceRequest
        {
            SupplierId = order.SupplierId, SupplierInvoiceNumber = "S-100", GoodsReceiptIds = [receipt.Id],
        });
        Assert.Equal((16.800m, SupplierPaymentStatus.Unpaid), (invoice.Total, invoice.PaymentStatus));
        // Creating the invoice links the receipt to it, which is what stops the receipt from being
        // invoiced a second time.
        Assert.Equal(invoice.Id, (await svc.GetReceiptsAsync()).Single().PurchaseInvoiceId);

        // The last argument is false, so this payment does not touch the drawer: 16.8 − 10 leaves
        // a balance of 6.8 and the status becomes Partial.
        invoice = await svc.AddPaymentAsync(invoice.Id, 10, "Bank transfer", "TR-1", false);
        Assert.Equal((SupplierPaymentStatus.Partial, 6.800m), (invoice.PaymentStatus, invoice.Balance));

        // A drawer payment needs an open shift on this host.
        Assert.Equal("Err.Shift.NotOpen", (await Refused(() => svc.AddPaymentAsync(invoice.Id, 1, "Cash", null, true))).Code);
        var shift = await host.OpenShiftAsync(5);
        // The drawer opened with 5 holds less than the 6.8 asked for.
        Assert.Equal("Err.Cash.Insufficient", (await Refused(() => svc.AddPaymentAsync(invoice.Id, 6.8m, "Cash", null, true))).Code);
        await host.Get<IShiftService>().CashInOutAsync(CashTransactionType.CashIn, 5, "float", null);
        // After the 5 cash-in the drawer holds 10, which covers 6.8.
        invoice = await svc.AddPaymentAsync(invoice.Id, 6.8m, "Cash", null, true);

        Assert.Equal((SupplierPaymentStatus.Paid, 0m), (invoice.PaymentStatus, invoice.Balance));
        var cashOut = (await host.Get<IShiftService>().GetTransactionsAsync(shift.Id)).Single(t => t.Type == CashTransactionType.CashOut);
        Assert.Equal(6.8m, cashOut.Amount);
        // Expected cash is 5 opening + 5 cash in − 6.8 paid out = 3.2.
        Assert.Equal(3.2m, (await host.Get<IShiftService>().GetSummaryAsync(shift.Id)).ExpectedCash);
        // With the balance at 0, even 1 more is refused, and this holds for a bank payment too.
        Assert.Equal("Err.Payment.Exceeds", (await Refused(() => svc.AddPaymentAsync(invoice.Id, 1, "Cash", null, false))).Code);
    }

    [Fact] // Cancel, and the refusals it rests on
    public async Task Invoice_cancel_releases_its_receipts_but_not_when_paid_or_direct()
    {
        await using var host = await TestHost.StartAsync();
        var (svc, beef, order) = await DraftAsync(host);
        var receipt = await ReceiveAsync(svc, order, 6);
        var request = new InvoiceRequest { SupplierId = order.SupplierId, SupplierInvoiceNumber = "S-1", GoodsReceiptIds = [receipt.Id] };
        var invoice = await svc.CreateInvoiceAsync(request);
        Assert.Equal("Err.Purchase.AlreadyInvoiced",
            (await Refused(() => svc.CreateInvoiceAsync(new InvoiceRequest { SupplierId = order.SupplierId, SupplierInvoiceNumber = "S-2", GoodsReceiptIds = [receipt.Id] }))).Code);
        // A reason of only whitespace counts as missing.
        Assert.Equal("Err.Reason.Required", (await Refused(() => svc.CancelInvoiceAsync(invoice.Id, " "))).Code);

        Assert.True((await svc.CancelInvoiceAsync(invoice.Id, "wrong price")).IsCancelled);
        Assert.Null((await svc.GetReceiptsAsync()).Single().PurchaseInvoiceId);
        // After cancelling, the same request with invoice number S-1 and the same receipt is
        // accepted again.
        var again = await svc.CreateInvoiceAsync(request); // the number and the receipt are free again
        await svc.AddPaymentAsync(again.Id, 1, "KNET", null, false);
        // Once any payment is recorded, the invoice can no longer be cancelled.
        Assert.Equal("Err.Purchase.HasPayments", (await Refused(() => svc.CancelInvoiceAsync(again.Id, "x"))).Code);

        var direct = await svc.CreateInvoiceAsync(new InvoiceRequest
        {
            SupplierId = order.SupplierId, SupplierInvoiceNumber = "S-3", Lines = [BackOfficeSetup.Line(beef, 2, 3)], Discount = 1, Tax = 0.5m,
        });
        // Direct invoice: 2 × 3 = 6 subtotal, − 1 discount + 0.5 tax = 5.5; its lines book stock
        // in, so ReceivedStock is true.
        Assert.Equal((6m, 5.5m, true), (direct.Subtotal, direct.Total, direct.ReceivedStock));
        // Stock 6 from the receipt + 2 from the direct invoice = 8.
        Assert.Equal(8m, (await host.Get<IDataStore>().GetRequiredAsync<InventoryItem>(beef.Id)).Quantity);
        // An invoice that booked stock cannot be cancelled and must be undone through a return.
        Assert.Equal("Err.Purchase.UseReturn", (await Refused(() => svc.CancelInvoiceAsync(direct.Id, "x"))).Code);
        // An invoice with neither lines nor receipts is refused.
        Assert.Equal("Err.Required", (await Refused(() => svc.CreateInvoiceAsync(new InvoiceRequest { SupplierId = order.SupplierId }))).Code);
    }

    [Fact]
    public async Task Return_takes_stock_out_and_the_statement_nets_invoices_payments_and_returns()
    {
        await using var host = await TestHost.StartAsync();
        var (svc, beef, order) = await DraftAsync(host);
        var receipt = await ReceiveAsync(svc, order, 6);
        var invoice = await svc.CreateInvoiceAsync(new InvoiceRequest { SupplierId = order.SupplierId, SupplierInvoiceNumber = "S-1", GoodsReceiptIds = [receipt.Id] });
        await svc.AddPaymentAsync(invoice.Id, 10, "Bank transfer", null, false);

        // Returning 1 at 2.8 against the invoice gives a 2.800 return that records the invoice
        // number.
        var ret = await svc.CreateReturnAsync(order.SupplierId, invoice.Id, [BackOfficeSetup.Line(beef, 1, 2.8m)], "spoiled");
        Assert.Equal((2.800m, invoice.Number), (ret.Total, ret.PurchaseInvoiceNumber));
        Assert.Equal(5m, (await host.Get<IDataStore>().GetRequiredAsync<InventoryItem>(beef.Id)).Quantity);

        var s = await svc.GetStatementAsync(order.SupplierId);
        // Balance = 16.8 invoiced − 10 paid − 2.8 returned = 4.0.
        Assert.Equal((16.800m, 10m, 2.800m, 4.000m), (s.Invoiced, s.Paid, s.Returns, s.Balance));
        Assert.Equal((1, 1, 1, 1), (s.Orders.Count, s.Receipts.Count, s.Invoices.Count, s.ReturnsList.Count));

        Assert.Equal("Err.Purchase.ReturnExceeds",
            (await Refused(() => svc.CreateReturnAsync(order.SupplierId, invoice.Id, [BackOfficeSetup.Line(beef, 6, 2.8m)], "x"))).Code);
        Assert.Equal("Err.Stock.Insufficient",
            (await Refused(() => svc.CreateReturnAsync(order.SupplierId, null, [BackOfficeSetup.Line(beef, 6, 1)], "x"))).Code);
        Assert.Equal("Err.Reason.Required",
            (await Refused(() => svc.CreateReturnAsync(order.SupplierId, null, [BackOfficeSetup.Line(beef, 1, 1)], ""))).Code);
    }

    [Fact]
    public async Task Supplier_is_added_and_its_name_must_be_given_and_unique()
    {
        await using var host = await TestHost.StartAsync();
        var svc = host.Get<IPurchasingService>();
        var fish = await host.SupplierAsync("Fresh Fish Co");
        fish.Phone = "99887766";
        await svc.SaveSupplierAsync(fish);
        // The edited phone is saved on the existing supplier rather than added as a second one,
        // since only one supplier is listed.
        Assert.Equal("99887766", (await svc.GetSuppliersAsync(true)).Single().Phone);

        // The duplicate check ignores letter case.
        Assert.Equal("Err.Supplier.Duplicate", (await Refused(() => host.SupplierAsync("fresh fish co"))).Code);
        Assert.Equal("Err.Required", (await Refused(() => host.SupplierAsync(" "))).Code);
    }
}
