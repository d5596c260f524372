/*
 * Test setup for the floor, kitchen and delivery jobs: a started host with an open
 * shift, a "Grill" station, a category and an item routed to it, tables on the seeded area,
 * orders with that item, and payment in full as the POS takes it (checkout, cash).
 */
using GalreVik.Application.Cash;
using GalreVik.Application.Menu;
using GalreVik.Application.Orders;
using GalreVik.Application.Payments;
using GalreVik.Application.Printing;
using GalreVik.Application.Tables;
using GalreVik.Domain.Common;
using GalreVik.Domain.Menu;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Tables;

namespace GalreVik.Tests.Jobs;

/// <summary><c>await using var f = await Floor.StartAsync();</c>: the host signed in as the administrator, a shift open.</summary>
sealed class Floor : IAsyncDisposable
{
    public TestHost Host { get; private set; } = null!;
    public KitchenStation Grill { get; private set; } = null!;
    public MenuItem Burger { get; private set; } = null!;
    public TableArea Area { get; private set; } = null!;

    public T Get<T>() where T : notnull => Host.Get<T>();
    public IOrderService Orders => Get<IOrderService>();
    public ITableService Tables => Get<ITableService>();

    public static async Task<Floor> StartAsync()
    {
        var f = new Floor { Host = await TestHost.StartAsync() };
        var menu = f.Get<IMenuService>();
        f.Grill = await menu.SaveStationAsync(new KitchenStation { NameEn = "Grill", NameAr = "شواية", DisplayOrder = 9 });
        var category = await menu.SaveCategoryAsync(new MenuCategory { NameEn = "Mains", NameAr = "رئيسي" });
        f.Burger = await menu.SaveItemAsync(new MenuItem
        {
            CategoryId = category.Id, NameEn = "Burger", NameAr = "برجر", Price = 2.500m, KitchenStationId = f.Grill.Id,
        });
        f.Area = (await f.Tables.GetAreasAsync())[0];
        await f.Get<IShiftService>().OpenAsync(0, null);
        return f;
    }

    public Task<DiningTable> TableAsync(string name) =>
        Tables.SaveTableAsync(new DiningTable { AreaId = Area.Id, Name = name });

    /// <summary>A new order of <paramref name="type"/> with one Burger (on <paramref name="table"/> when dine-in).</summary>
    public async Task<Order> OrderAsync(DiningTable? table, OrderType type = OrderType.DineIn, Guid? customerId = null)
    {
        var order = await Orders.CreateAsync(new NewOrderRequest { Type = type, TableIds = table is null ? [] : [table.Id], CustomerId = customerId });
        return await Orders.AddItemAsync(order.Id, new AddItemRequest { MenuItemId = Burger.Id });
    }

    /// <summary>Pays the order's balance in cash through checkout, as the POS payment dialog does.</summary>
    public async Task<Order> PayAsync(Guid orderId)
    {
        var order = await Orders.GetAsync(orderId);
        var result = await Get<ICheckoutService>().CompleteAsync(new PaymentRequest
        {
            OrderId = orderId, IdempotencyKey = Guid.NewGuid().ToString("N"),
            Lines = [new PaymentLine("cash", order.Balance, order.Balance)],
        });
        return result.Payment.Order;
    }

    /// <summary>The code of the BusinessException <paramref name="call"/> throws.</summary>
    public static async Task<string> RefusedAsync(Func<Task> call) => (await Assert.ThrowsAnyAsync<BusinessException>(call)).Code;

    public ValueTask DisposeAsync() => Host.DisposeAsync();
}
