/*
 * Test-only setup for the purchasing, customer/loyalty and expense jobs: stock items,
 * suppliers, an open shift and a paid sale built through the services the program registers.
 */
using GalreVik.Application.Cash;
using GalreVik.Application.Inventory;
using GalreVik.Application.Menu;
using GalreVik.Application.Orders;
using GalreVik.Application.Payments;
using GalreVik.Application.Purchasing;
using GalreVik.Domain.Cash;
using GalreVik.Domain.Inventory;
using GalreVik.Domain.Menu;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Purchasing;

namespace GalreVik.Tests.Jobs;

/// <summary>
/// Extension helpers on TestHost. Each goes through the service interfaces the program resolves, so
/// the services' own validation and licence refusals apply, as the ended-trial test shows for
/// PayAsync.
/// </summary>
static class BackOfficeSetup
{
    /// <summary>
    /// The SKU is the name in upper case, so "beef" gets SKU "BEEF", measured in KG.
    /// </summary>
    public static Task<InventoryItem> StockItemAsync(this TestHost host, string name, bool trackExpiry = false) =>
        host.Get<IInventoryService>().SaveItemAsync(new InventoryItem
        {
            Sku = name.ToUpperInvariant(), NameEn = name, UnitCode = "KG", TrackExpiry = trackExpiry,
        });

    public static Task<Supplier> SupplierAsync(this TestHost host, string name = "Demo Meat Supplier") =>
        host.Get<IPurchasingService>().SaveSupplierAsync(new Supplier { NameEn = name });

    /// <summary>
    /// This only builds a purchase line; nothing is saved.
    /// </summary>
    public static PurchaseLine Line(InventoryItem item, decimal qty, decimal cost) =>
        new() { ItemId = item.Id, Quantity = qty, UnitCost = cost };

    public static Task<CashShift> OpenShiftAsync(this TestHost host, decimal cash) =>
        host.Get<IShiftService>().OpenAsync(cash, null);

    /// <summary>An open order of <paramref name="qty"/> × a menu item priced <paramref name="price"/>.</summary>
    public static async Task<Order> OrderAsync(this TestHost host, decimal price, Guid? customerId, decimal qty = 1)
    {
        var menu = host.Get<IMenuService>();
        // Each call saves a new category, given a unique name by a Guid, and a new menu item in it
        // at the given price.
        var category = await menu.SaveCategoryAsync(new MenuCategory { NameEn = "Cat " + Guid.NewGuid() });
        var item = await menu.SaveItemAsync(new MenuItem { NameEn = "Dish", CategoryId = category.Id, Price = price });
        var orders = host.Get<IOrderService>();
        var order = await orders.CreateAsync(new NewOrderRequest { Type = OrderType.Takeaway, CustomerId = customerId });
        // The result is the order as AddItemAsync returns it, after the line of qty items has been
        // added.
        return await orders.AddItemAsync(order.Id, new AddItemRequest { MenuItemId = item.Id, Quantity = qty });
    }

    /// <summary>
    /// Each call gets a new IdempotencyKey, so repeated calls are separate payment requests.
    /// </summary>
    public static Task<PaymentResult> PayAsync(this TestHost host, Order order, params PaymentLine[] lines) =>
        host.Get<IPaymentService>().PayAsync(new PaymentRequest
        {
            OrderId = order.Id, Lines = [.. lines], IdempotencyKey = Guid.NewGuid().ToString("N"),
        });
}
