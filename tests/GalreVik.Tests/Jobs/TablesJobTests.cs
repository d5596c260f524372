/*
 * Jobs through the services TablesVm calls: a table opened from the floor map,
 * a table in service (status and reservation, move, merge, waiter, notes, guests) and the floor
 * layout edited and saved, with the refusals those calls rest on.
 */
using GalreVik.Application.Tables;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Security;
using GalreVik.Domain.Tables;

namespace GalreVik.Tests.Jobs;

/// <summary>
/// Each test starts its own Floor, so no table, order or layout change carries from one test into
/// another.
/// </summary>
public sealed class TablesJobTests
{
    /// <summary>
    /// Reads the whole floor map and picks the view with the table's id; Single throws if that
    /// table is missing from the map or listed twice, so every call also checks that the map holds
    /// exactly one view per table.
    /// </summary>
    static async Task<TableView> ViewAsync(Floor f, DiningTable t) => (await f.Tables.GetMapAsync()).Single(v => v.Table.Id == t.Id);

    [Fact]
    public async Task A_free_table_opened_from_the_map_holds_a_dine_in_order_and_shows_occupied_with_its_total()
    {
        await using var f = await Floor.StartAsync();
        var t3 = await f.TableAsync("3");
        // A new floor starts with the table empty, so the order seen at the end can only have come
        // from the order opened next.
        Assert.Null((await ViewAsync(f, t3)).Order);

        // TablesVm.Click → PosVm.LoadAsync(PosNewTableOrder): CreateAsync(DineIn, [table]); then an item.
        var order = await f.OrderAsync(t3);

        var view = await ViewAsync(f, t3);
        Assert.Equal(TableStatus.Occupied, view.Table.Status);
        Assert.Equal(order.Id, view.Order!.Id);
        Assert.Equal((OrderType.DineIn, "3"), (view.Order.Type, view.Order.TableLabel));
        // This only sets a lower bound: the total must be at least the item's price, so the
        // assertion holds whatever else goes into the total.
        Assert.True(order.Total >= f.Burger.Price);
        Assert.Equal(order.Total, view.Order.Total);
    }

    [Fact]
    public async Task Opening_a_table_is_refused_without_a_table_on_a_busy_table_and_on_one_out_of_service()
    {
        await using var f = await Floor.StartAsync();
        var (busy, off) = (await f.TableAsync("1"), await f.TableAsync("2"));
        await f.OrderAsync(busy);
        // The second table is taken out of service before any order is tried, so the last refusal
        // comes from its status and not from an order on it.
        await f.Tables.SetStatusAsync(off.Id, TableStatus.OutOfService);

        // Each refusal is matched by the error key that RefusedAsync returns: no table, a table
        // with an order, and a table out of service.
        Assert.Equal("Err.Order.TableRequired", await Floor.RefusedAsync(() => f.OrderAsync(null)));
        Assert.Equal("Err.Table.HasOrder", await Floor.RefusedAsync(() => f.OrderAsync(busy)));
        Assert.Equal("Err.Table.OutOfService", await Floor.RefusedAsync(() => f.OrderAsync(off)));
    }

    [Fact]
    public async Task A_table_in_service_is_reserved_moved_and_given_a_waiter_notes_and_guests()
    {
        await using var f = await Floor.StartAsync();
        var waiter = await f.Host.AddUserAsync("demo.waiter", "Waiter123", SystemRoles.Waiter);
        var (t3, t4, t5) = (await f.TableAsync("3"), await f.TableAsync("4"), await f.TableAsync("5"));
        var order = await f.OrderAsync(t3);

        // Table 5 is reserved and never moved onto, so at the end it shows what a reservation that
        // nothing replaced looks like.
        await f.Tables.SetStatusAsync(t5.Id, TableStatus.Reserved, "Ahmad 8pm");
        await f.Tables.SetStatusAsync(t4.Id, TableStatus.Reserved, "Sara 7pm");
        // Moving the order onto reserved table 4 frees table 3, marks table 4 occupied and clears
        // its reservation, as the assertions below show.
        await f.Orders.TransferTableAsync(order.Id, t4.Id);
        await f.Tables.AssignWaiterAsync(t4.Id, waiter.Id);
        // The padded note is read back trimmed, as "by the window".
        await f.Tables.SetNotesAsync(t4.Id, "  by the window ");
        await f.Orders.SetDetailsAsync(order.Id, new() { Guests = 3 });

        var (v3, v4, v5) = (await ViewAsync(f, t3), await ViewAsync(f, t4), await ViewAsync(f, t5));
        Assert.Equal((TableStatus.Reserved, "Ahmad 8pm"), (v5.Table.Status, v5.Table.ReservedFor));
        Assert.Equal((TableStatus.Available, null), (v3.Table.Status, v3.Order));
        Assert.Equal((TableStatus.Occupied, "4", "by the window"), (v4.Table.Status, v4.Order!.TableLabel, v4.Table.Notes));
        Assert.Equal((waiter.Id, waiter.FullName, 3), (v4.Order.WaiterId, v4.Order.WaiterName, v4.Order.Guests));
        Assert.Equal((null, null), (v4.Table.ReservedFor, v4.Table.ReservedAt));
        // Opening an order on a reserved table clears its reservation as well, just as moving an
        // order onto one does.
        await f.OrderAsync(t5);
        Assert.Equal((null, null), ((await ViewAsync(f, t5)).Table.ReservedFor, (await ViewAsync(f, t5)).Table.ReservedAt));
    }

    [Fact]
    public async Task A_table_holding_an_order_takes_no_status_and_no_table_is_set_occupied_by_hand()
    {
        await using var f = await Floor.StartAsync();
        var (t1, t2) = (await f.TableAsync("1"), await f.TableAsync("2"));
        var order = await f.OrderAsync(t1);

        // While a table holds an order, it refuses to be reserved or set available by hand.
        Assert.Equal("Err.Table.HasOrder", await Floor.RefusedAsync(() => f.Tables.SetStatusAsync(t1.Id, TableStatus.Reserved, "x")));
        Assert.Equal("Err.Table.HasOrder", await Floor.RefusedAsync(() => f.Tables.SetStatusAsync(t1.Id, TableStatus.Available)));
        // An empty table can't be set occupied directly either; only an order makes a table
        // occupied.
        Assert.Equal("Err.Table.OccupiedByOrder", await Floor.RefusedAsync(() => f.Tables.SetStatusAsync(t2.Id, TableStatus.Occupied)));
        // 501 guests is refused; the test doesn't pin down where below that the limit lies.
        Assert.Equal("Err.Order.Guests", await Floor.RefusedAsync(() => f.Orders.SetDetailsAsync(order.Id, new() { Guests = 501 })));
        // After the move, table 1 is free and takes a new order, but that order can't move onto
        // table 2, which now holds the first one.
        await f.Orders.TransferTableAsync(order.Id, t2.Id);
        var next = await f.OrderAsync(t1);
        Assert.Equal("Err.Table.HasOrder", await Floor.RefusedAsync(() => f.Orders.TransferTableAsync(next.Id, t2.Id)));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Merging_two_tables_orders_leaves_one_open_order_on_both_tables_with_the_lines_and_tickets(bool sent)
    {
        await using var f = await Floor.StartAsync();
        var (t1, t2) = (await f.TableAsync("1"), await f.TableAsync("2"));
        var (target, source) = (await f.OrderAsync(t1), await f.OrderAsync(t2));
        // Only the source order is sent, so any kitchen state the merged order has must come from
        // the source.
        if (sent) await f.Orders.SendToKitchenAsync(source.Id);

        // TablesVm.Merge: the selected table's order takes the one picked in the recall dialog.
        var merged = await f.Orders.MergeAsync(target.Id, source.Id);

        // The label puts the target's table first ("1 + 2"), and the two active lines are the one
        // line from each order.
        Assert.Equal((OrderStatus.Open, "1 + 2", 2), (merged.Status, merged.TableLabel, merged.ActiveItems.Count()));
        Assert.Equal(OrderStatus.Cancelled, (await f.Orders.GetAsync(source.Id)).Status);
        Assert.All(new[] { await ViewAsync(f, t1), await ViewAsync(f, t2) }, v => Assert.Equal(merged.Id, v.Order?.Id));
        // A sent source makes the merged order New in the kitchen, and its only ticket now points
        // at the merged order.
        Assert.Equal(sent ? KitchenState.New : KitchenState.NotSent, merged.KitchenState);
        if (sent) Assert.Equal(merged.Id, (await f.Get<GalreVik.Application.Kitchen.IKitchenService>().GetTicketsAsync(null, false)).Single().OrderId);
    }

    [Fact]
    public async Task An_area_and_a_table_are_added_renamed_moved_and_the_layout_persists_after_a_restart()
    {
        // There is no await using here, because RestartAsync disposes this host's container and
        // hands the folder over to the new host, which is the one disposed at the end.
        var f = await Floor.StartAsync();
        // TablesVm.AddArea, AddTable (EditTableAsync: round → square on the larger side), RenameArea.
        var garden = await f.Tables.SaveAreaAsync(new TableArea { NameEn = "Garden", NameAr = "الحديقة", DisplayOrder = 2 });
        // The padded name " G1 " is stored as "G1", as the check after the restart shows.
        var g1 = await f.Tables.SaveTableAsync(new DiningTable { AreaId = garden.Id, Name = " G1 ", Seats = 4, Shape = TableShape.Round, X = 30, Y = 30 });
        garden.NameEn = "Terrace";
        await f.Tables.SaveAreaAsync(garden);
        // ToggleEdit leaving edit mode: every table's dragged geometry through SaveLayoutAsync.
        var tables = await f.Tables.GetTablesAsync();
        var moved = tables.Single(t => t.Id == g1.Id);
        (moved.X, moved.Y, moved.Width) = (140, -20, 30);
        await f.Tables.SaveLayoutAsync(tables);

        await using var host = await f.Host.RestartAsync();
        var tables2 = host.Get<ITableService>();
        var saved = (await tables2.GetTablesAsync()).Single(t => t.Id == g1.Id);
        Assert.Equal(("G1", 4, TableShape.Round, garden.Id), (saved.Name, saved.Seats, saved.Shape, saved.AreaId));
        Assert.Equal((140d, 0d, 60d), (saved.X, saved.Y, saved.Width));
        Assert.Contains(await tables2.GetAreasAsync(), a => a.Id == garden.Id && a.NameEn == "Terrace");
    }

    [Fact]
    public async Task The_layout_editor_refuses_blank_names_wrong_seats_a_duplicate_name_and_deactivating_a_table_in_use()
    {
        await using var f = await Floor.StartAsync();
        var t1 = await f.TableAsync("T1");
        await f.OrderAsync(t1);

        // A name of only spaces counts as missing.
        Assert.Equal("Err.Required", await Floor.RefusedAsync(() => f.Tables.SaveAreaAsync(new TableArea { NameEn = " " })));
        Assert.Equal("Err.Required", await Floor.RefusedAsync(() => f.TableAsync("")));
        Assert.Equal("Err.Table.Seats", await Floor.RefusedAsync(() => f.Tables.SaveTableAsync(new DiningTable { AreaId = f.Area.Id, Name = "T2", Seats = 0 })));
        // " t1 " clashes with "T1", so names are compared after trimming and regardless of case.
        Assert.Equal("Err.Table.Duplicate", await Floor.RefusedAsync(() => f.TableAsync(" t1 ")));
        Assert.Equal("Err.Table.AreaRequired", await Floor.RefusedAsync(() => f.Tables.SaveTableAsync(new DiningTable { Name = "T3" })));
        // The table is switched off on the loaded copy and saved; because it still holds the order
        // opened above, the save is refused.
        t1.IsActive = false;
        Assert.Equal("Err.Table.HasOrder", await Floor.RefusedAsync(() => f.Tables.SaveTableAsync(t1)));
    }
}
