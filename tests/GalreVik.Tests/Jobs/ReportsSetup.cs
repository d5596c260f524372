/*
 * Test-only setup for the dashboard, report, search and audit jobs: menu items, paid
 * sales by a chosen method and a user holding only the permissions a test names.
 */
using GalreVik.Application.Menu;
using GalreVik.Application.Orders;
using GalreVik.Application.Payments;
using GalreVik.Application.Security;
using GalreVik.Domain.Common;
using GalreVik.Domain.Menu;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Payments;
using GalreVik.Domain.Security;

namespace GalreVik.Tests.Jobs;

static class ReportsSetup
{
    /// <summary>A menu item in a new category, routed to <paramref name="stationId"/> when given.</summary>
    public static async Task<MenuItem> DishAsync(this TestHost host, string name, decimal price, Guid? stationId = null)
    {
        var menu = host.Get<IMenuService>();
        var category = await menu.SaveCategoryAsync(new MenuCategory { NameEn = name + " category" });
        return await menu.SaveItemAsync(new MenuItem { NameEn = name, CategoryId = category.Id, Price = price, KitchenStationId = stationId });
    }

    /// <summary>An open takeaway order of <paramref name="qty"/> × <paramref name="item"/>.</summary>
    public static async Task<Order> RingUpAsync(this TestHost host, MenuItem item, decimal qty = 1, Guid? customerId = null)
    {
        var orders = host.Get<IOrderService>();
        var order = await orders.CreateAsync(new NewOrderRequest { Type = OrderType.Takeaway, CustomerId = customerId });
        return await orders.AddItemAsync(order.Id, new AddItemRequest { MenuItemId = item.Id, Quantity = qty });
    }

    /// <summary>Pays the order's balance in full with <paramref name="method"/>.</summary>
    public static async Task<Order> SettleAsync(this TestHost host, Order order, string method = "cash") =>
        (await host.Get<IPaymentService>().PayAsync(new PaymentRequest
        {
            OrderId = order.Id, IdempotencyKey = Guid.NewGuid().ToString("N"),
            Lines = [new PaymentLine(method, order.Balance, order.Balance, method == "cash" ? null : "REF-1")],
        })).Order;

    /// <summary>A paid sale of <paramref name="qty"/> × <paramref name="item"/>.</summary>
    public static async Task<Order> SellAsync(this TestHost host, MenuItem item, decimal qty = 1, string method = "cash") =>
        await host.SettleAsync(await host.RingUpAsync(item, qty), method);

    /// <summary>Refunds <paramref name="qty"/> of the order's first line in cash.</summary>
    public static async Task<Refund> RefundAsync(this TestHost host, Order order, decimal qty = 1) =>
        (await host.Get<IRefundService>().RefundAsync(new RefundRequest
        {
            OrderId = order.Id, Lines = { [order.Items[0].Id] = qty }, MethodCode = "cash", ReasonCode = "other",
            IdempotencyKey = Guid.NewGuid().ToString("N"),
        })).Refund;

    /// <summary>Signs in a new user whose one role holds exactly <paramref name="permissions"/>.</summary>
    public static async Task SignInWithAsync(this TestHost host, params string[] permissions)
    {
        var users = host.Get<IUserService>();
        var role = await users.SaveRoleAsync(new Role { NameEn = "Only " + string.Join(",", permissions), Permissions = [.. permissions] });
        var name = "u" + Guid.NewGuid().ToString("N")[..8];
        await users.SaveUserAsync(new UserEdit { Username = name, FullName = name, Password = "Secret123", RoleIds = [role.Id], MustChangePassword = false });
        await host.SignInAsync(name, "Secret123");
    }

    /// <summary>The code of the BusinessException <paramref name="call"/> throws.</summary>
    public static async Task<string> RefusalAsync(Func<Task> call) => (await Assert.ThrowsAnyAsync<BusinessException>(call)).Code;
}
