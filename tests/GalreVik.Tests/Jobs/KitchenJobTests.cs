/*
 * Job through the services KitchenVm calls: tickets by station, the steps forward
 * and Undo one step back with the order's kitchen state following, the POS told when the order is
 * ready, and a reprint carrying the REPRINT banner.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Application.Hardware;
using GalreVik.Application.Kitchen;
using GalreVik.Application.Menu;
using GalreVik.Application.Printing;
using GalreVik.Domain.Devices;
using GalreVik.Domain.Kitchen;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Security;

namespace GalreVik.Tests.Jobs;

/// <summary>
/// Drives one Grill ticket through the kitchen, print and menu services on a freshly started Floor,
/// checking what a kitchen screen would see. Every test builds the same sent order through
/// SentAsync and then acts on its ticket. The first steps the ticket forward and reads the order's
/// KitchenState after each step. The second steps it back and has illegal targets refused. The
/// third reprints it before and after the Grill station gets a printer. Refusals are compared by
/// error code through Floor.RefusedAsync.
/// </summary>
public sealed class KitchenJobTests
{
    /// <summary>A dine-in order with one Burger sent to the Grill, and its ticket.</summary>
    static async Task<(Order Order, KitchenTicket Ticket)> SentAsync(Floor f)
    {
        var order = await f.OrderAsync(await f.TableAsync("1"));
        var sent = await f.Orders.SendToKitchenAsync(order.Id);
        // SendToKitchenAsync reports the ticket ids it created. With a single Grill item exactly
        // one is expected, and that ticket is loaded from the data store.
        return (sent.Order, await f.Host.Get<IDataStore>().GetRequiredAsync<KitchenTicket>(Assert.Single(sent.TicketIds)));
    }

    [Fact]
    public async Task A_cook_takes_a_grill_ticket_from_accept_to_complete_the_order_follows_and_the_POS_hears_it_is_ready()
    {
        await using var f = await Floor.StartAsync();
        var (order, _) = await SentAsync(f);
        // Adds a user in the Kitchen role and signs in as them before acting on tickets.
        await f.Host.AddUserAsync("cook", "Cook1234", SystemRoles.Kitchen, "4680");
        await f.Host.SignInAsync("cook", "Cook1234");
        var kitchen = f.Get<IKitchenService>();
        var heard = new List<KitchenChanged>();
        // Collects every KitchenChanged event until the subscription is disposed at the end of the
        // test.
        using var sub = f.Get<IEventBus>().Subscribe<KitchenChanged>(heard.Add);

        // KitchenVm: station tabs from GetStationsAsync; the Grill tab lists the ticket, another station none.
        var other = (await f.Get<IMenuService>().GetStationsAsync()).First(s => s.Id != f.Grill.Id);
        // A station other than Grill lists no ticket. Passing false leaves completed tickets out.
        Assert.Empty(await kitchen.GetTicketsAsync(other.Id, false));
        var ticket = Assert.Single(await kitchen.GetTicketsAsync(f.Grill.Id, false));
        Assert.Equal((KitchenState.New, "Burger"), (ticket.Status, ticket.Items.Single().NameEn));

        // Each step asks for the next state, and after each one the order's KitchenState is read
        // to check that it follows the ticket.
        KitchenState[] steps = [KitchenState.Accepted, KitchenState.Preparing, KitchenState.Ready, KitchenState.Completed];
        var followed = new List<KitchenState>();
        foreach (var step in steps)
        {
            await kitchen.SetStatusAsync(ticket.Id, step);
            followed.Add((await f.Orders.GetAsync(order.Id)).KitchenState);
        }

        Assert.Equal(steps, followed);
        // Among the events heard, one must report Ready for this order, carrying the order's
        // number.
        Assert.Contains(heard, e => e.OrderId == order.Id && e.OrderNumber == order.Number && e.State == KitchenState.Ready);
        // Once Completed, the ticket leaves the active list and appears only when completed
        // tickets are included.
        Assert.Empty(await kitchen.GetTicketsAsync(f.Grill.Id, false));
        Assert.Equal(KitchenState.Completed, Assert.Single(await kitchen.GetTicketsAsync(f.Grill.Id, true)).Status);
    }

    [Fact]
    public async Task Undo_steps_back_one_state_and_clears_the_later_times_but_two_steps_back_and_the_order_only_states_are_refused()
    {
        await using var f = await Floor.StartAsync();
        var (order, ticket) = await SentAsync(f);
        var kitchen = f.Get<IKitchenService>();
        // Jumps straight from New to Completed in one call.
        await kitchen.SetStatusAsync(ticket.Id, KitchenState.Completed);

        // KitchenVm.Undo from Completed asks for Ready.
        var undone = await kitchen.SetStatusAsync(ticket.Id, KitchenState.Ready);
        // One step back to Ready clears CompletedAt but keeps ReadyAt, and the order follows back
        // to Ready.
        Assert.Equal((KitchenState.Ready, null), (undone.Status, undone.CompletedAt));
        Assert.NotNull(undone.ReadyAt);
        Assert.Equal(KitchenState.Ready, (await f.Orders.GetAsync(order.Id)).KitchenState);

        // From Ready, Accepted is two steps back, while Cancelled and NotSent are order states a
        // ticket may not be set to. All three are refused with the same code.
        Assert.Equal("Err.Kitchen.InvalidStatus", await Floor.RefusedAsync(() => kitchen.SetStatusAsync(ticket.Id, KitchenState.Accepted)));
        Assert.Equal("Err.Kitchen.InvalidStatus", await Floor.RefusedAsync(() => kitchen.SetStatusAsync(ticket.Id, KitchenState.Cancelled)));
        Assert.Equal("Err.Kitchen.InvalidStatus", await Floor.RefusedAsync(() => kitchen.SetStatusAsync(ticket.Id, KitchenState.NotSent)));
    }

    [Fact]
    public async Task A_reprint_goes_to_the_station_printer_with_the_REPRINT_banner_and_without_a_printer_is_skipped()
    {
        await using var f = await Floor.StartAsync();
        var (_, ticket) = await SentAsync(f);
        var print = f.Get<IPrintService>();
        // KitchenVm.Reprint: all results skipped → "no printer".
        Assert.All(await print.PrintKitchenTicketsAsync([ticket.Id], reprint: true), r => Assert.True(r.Skipped));

        var printer = await f.Get<IHardwareConfigService>().SavePrinterAsync(new PrinterDevice { Name = "Grill printer", Role = PrinterRole.Kitchen });
        // Points the Grill station at the new kitchen printer and saves it, so the next print
        // finds a printer.
        f.Grill.PrinterId = printer.Id;
        await f.Get<IMenuService>().SaveStationAsync(f.Grill);

        var result = Assert.Single(await print.PrintKitchenTicketsAsync([ticket.Id], reprint: true));
        // The print is simulated, and Detail holds the path of the file written. That file is read
        // back to check for the banner and the item name.
        Assert.True(result is { Success: true, Simulated: true, Skipped: false });
        var text = await File.ReadAllTextAsync(result.Detail!);
        Assert.Contains("REPRINT", text);
        Assert.Contains("Burger", text);
    }
}
