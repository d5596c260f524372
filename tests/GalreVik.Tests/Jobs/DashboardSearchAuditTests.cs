/*
 * Jobs: the dashboard as DashboardVm loads it, the command-palette
 * search as ShellVm runs it, and the audit trail as AuditVm filters and verifies it.
 */
using System.Text.Json.Nodes;
using GalreVik.Application.Abstractions;
using GalreVik.Application.Audit;
using GalreVik.Application.Cash;
using GalreVik.Application.Common;
using GalreVik.Application.Customers;
using GalreVik.Application.Inventory;
using GalreVik.Application.Kitchen;
using GalreVik.Application.Menu;
using GalreVik.Application.Orders;
using GalreVik.Application.Payments;
using GalreVik.Application.Purchasing;
using GalreVik.Application.Reports;
using GalreVik.Domain.Customers;
using GalreVik.Domain.Inventory;
using GalreVik.Domain.Kitchen;
using GalreVik.Domain.Menu;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Payments;
using GalreVik.Domain.Purchasing;
using GalreVik.Domain.Security;
using GalreVik.Domain.Settings;

namespace GalreVik.Tests.Jobs;

public sealed class DashboardSearchAuditTests
{
    [Fact]
    public async Task Dashboard_shows_today_against_yesterday_and_only_live_kitchen_load()
    {
        await using var host = await TestHost.StartAsync();
        var grill = await host.Get<IMenuService>().SaveStationAsync(new KitchenStation { NameEn = "Grill" });
        var burger = await host.DishAsync("Burger", 2.5m, grill.Id);
        var cola = await host.DishAsync("Cola", 1m);
        // The shift opens with a 10 float, and the ExpectedCash assertion below builds on it.
        await host.Get<IShiftService>().OpenAsync(10, null);

        var served = await host.SellAsync(burger, 2);                       // sent on payment, then served
        var old = await host.SellAsync(cola, 3, "card");                     // becomes yesterday's sale
        var kitchen = host.Get<IKitchenService>();
        // Completes every ticket that exists so far, so the paid burger order no longer counts as
        // live kitchen load.
        foreach (var t in await kitchen.GetTicketsAsync(null, false))
            await kitchen.SetStatusAsync(t.Id, KitchenState.Completed);
        // Moves the card-paid cola order back one business day. Its payments move with it, so none
        // of its 3 reaches today's method or hourly totals. ByMethod holding a single 5 entry
        // checks this.
        await host.Get<IDataStore>().TransactAsync(async tx =>
        {
            var o = await tx.GetRequiredAsync<Order>(old.Id);
            o.BusinessDate = o.BusinessDate.AddDays(-1);
            tx.Update(o);
            foreach (var p in await tx.QueryAsync<Payment>(p => p.OrderId == o.Id))
            {
                p.BusinessDate = o.BusinessDate;
                tx.Update(p);
            }
        });
        var orders = host.Get<IOrderService>();
        var open = await host.RingUpAsync(burger);                           // still cooking, then late
        open = await orders.AddItemAsync(open.Id, new AddItemRequest { MenuItemId = cola.Id });
        await orders.SendToKitchenAsync(open.Id);
        // Items[1] is the cola line added just above. Removing it after the send gives the
        // dashboard its one void.
        await orders.RemoveLineAsync(open.Id, open.Items[1].Id, new VoidRequest("other", "spilt"));
        var settings = host.Get<ISettingsService>();
        // Current returns the settings object itself. Changing it and saving it makes the change
        // take effect before the dashboard is read.
        var pos = settings.Current<PosSettings>();
        pos.KitchenLateMinutes = 0;                                          // every live ticket is late
        await settings.SaveAsync(pos);
        await host.RefundAsync(served);

        var d = await host.Get<IDashboardService>().GetAsync();
        // Only the paid burger order counts today (2 × 2.5 = 5). The open order adds no sale, and
        // the moved cola order shows up only as yesterday's 3.
        Assert.Equal((5m, 1, 3m), (d.Sales, d.Orders, d.YesterdaySales));
        Assert.Equal((1, 1, 1, 1), (d.KitchenActive, d.KitchenLate, d.OpenOrders, d.Voids));
        Assert.Equal((1, 2.5m), (d.Refunds, d.RefundAmount));
        // TopItems holds one entry, so neither the unpaid open order's burger nor yesterday's cola
        // is counted in it.
        Assert.Equal(("Burger", 2m, 5m), (d.TopItems.Single().Name, d.TopItems[0].Qty, d.TopItems[0].Amount));
        Assert.Equal((5m, 5m), (d.ByMethod.Single().Amount, d.Hourly.Single().Amount));
        // 12.5 matches the 10 float plus the 5 burger sale less the 2.5 refund.
        Assert.Equal(12.5m, d.ExpectedCash);

        await host.SignInWithAsync(Permissions.ReportsView);
        // ReportsView on its own is not enough to load the dashboard.
        Assert.Equal("Err.Permission", await ReportsSetup.RefusalAsync(() => host.Get<IDashboardService>().GetAsync()));
    }

    [Fact]
    public async Task Search_finds_each_kind_under_its_view_permission()
    {
        await using var host = await TestHost.StartAsync();
        var cola = await host.DishAsync("Cola", 1m);
        var syrup = await host.Get<IInventoryService>().SaveItemAsync(new InventoryItem { Sku = "SYR", NameEn = "Cola syrup", UnitCode = "KG" });
        var fan = await host.Get<ICustomerService>().SaveAsync(new Customer { Name = "Cola Fan", Phone = "55550000" });
        var supplier = await host.Get<IPurchasingService>().SaveSupplierAsync(new Supplier { NameEn = "Cola Co" });
        var invoice = await host.Get<IPurchasingService>().CreateInvoiceAsync(new InvoiceRequest
        {
            SupplierId = supplier.Id, Date = DateOnly.FromDateTime(DateTime.Today), SupplierInvoiceNumber = "COLA-7", Lines = [BackOfficeSetup.Line(syrup, 1, 2)],
        });
        await host.Get<IShiftService>().OpenAsync(0, null);
        var order = await host.SettleAsync(await host.RingUpAsync(cola, 2, fan.Id));
        var refund = await host.RefundAsync(order);
        var search = host.Get<ISearchService>();

        // The padded query still matches, so the text is trimmed. The expected sequence fixes the
        // order of kinds in the result.
        var hits = await search.SearchAsync(" cola ", false);
        Assert.Equal([(SearchKind.Order, order.Id), (SearchKind.MenuItem, cola.Id), (SearchKind.InventoryItem, syrup.Id),
                (SearchKind.Customer, fan.Id), (SearchKind.Supplier, supplier.Id), (SearchKind.PurchaseInvoice, invoice.Id)],
            hits.Select(h => (h.Kind, h.Id)));
        // A refund is found by its number. The hit's Id is the refunded order's Id, not the
        // refund's.
        Assert.Equal((SearchKind.Refund, order.Id), (await search.SearchAsync(refund.Number, false)).Select(h => (h.Kind, h.Id)).Single());
        // The space in the query does not stop a match against the stored phone 55550000, for both
        // the customer and the order linked to it.
        Assert.Equal([SearchKind.Order, SearchKind.Customer], (await search.SearchAsync("5555 0000", false)).Select(h => h.Kind));
        // A one-character query returns nothing.
        Assert.Empty(await search.SearchAsync("c", false));

        await host.SignInWithAsync(Permissions.InventoryView);              // no orders, menu, customers or purchasing
        Assert.Equal([SearchKind.InventoryItem], (await search.SearchAsync("cola", false)).Select(h => h.Kind));
    }

    [Fact]
    public async Task Audit_trail_filters_and_its_chain_reports_a_hand_edited_row()
    {
        // The host is not declared with await using because the restart below replaces it. The
        // finally block disposes whichever host is current.
        var host = await TestHost.StartAsync();
        try
        {
            // A sign-in with an unknown user name is refused but still leaves a LoginFailed audit
            // entry.
            await ReportsSetup.RefusalAsync(() => host.SignInAsync("ghost", "nothing1"));
            await host.Get<IShiftService>().OpenAsync(3, "float");
            var audit = host.Get<IAuditService>();
            var today = DateTime.Today;

            var failed = Assert.Single(await audit.QueryAsync(new AuditQuery { From = today, To = today.AddDays(1), Action = "LoginFailed" }));
            Assert.Equal("ghost", failed.UserName);
            // Padded, upper-case text still finds that same entry.
            Assert.Equal(failed.Sequence, Assert.Single(await audit.QueryAsync(new AuditQuery { Text = " UNKNOWN user " })).Sequence);
            Assert.Empty(await audit.QueryAsync(new AuditQuery { From = today.AddDays(1) }));
            var all = await audit.QueryAsync(new AuditQuery());
            // The query returns newest first, and the sequences run without gaps from 1 up to the
            // count.
            Assert.Equal(Enumerable.Range(1, all.Count).Reverse().Select(n => (long)n), all.Select(a => a.Sequence));
            // An untouched chain verifies over every row, with no broken sequence.
            Assert.Equal(new AuditVerification(true, all.Count, null), await audit.VerifyAsync());

            // A tamperer edits the stored row by hand while the program is closed.
            await host.Services.DisposeAsync();
            var file = Path.Combine(host.Paths.Root, "Data", "AuditLogs.json");
            var rows = JsonNode.Parse(await File.ReadAllTextAsync(file))!.AsArray();
            // Only UserName is changed on the failed-login row; its other stored fields stay as
            // they were.
            rows.Single(r => (long)r!["Sequence"]! == failed.Sequence)!["UserName"] = "admin";
            await File.WriteAllTextAsync(file, rows.ToJsonString());
            host = await host.RestartAsync();
            var broken = await host.Get<IAuditService>().VerifyAsync();
            // Verification flags the edited row itself as the first break.
            Assert.Equal((false, failed.Sequence), (broken.IsValid, broken.FirstBrokenSequence));

            await host.SignInWithAsync(Permissions.ReportsView);
            // ReportsView alone is refused chain verification.
            Assert.Equal("Err.Permission", await ReportsSetup.RefusalAsync(() => host.Get<IAuditService>().VerifyAsync()));
        }
        finally { await host.DisposeAsync(); }
    }
}
