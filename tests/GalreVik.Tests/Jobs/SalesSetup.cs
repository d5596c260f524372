/*
 * Setup for the point-of-sale job tests: a started TestHost with a small menu — a Grill
 * and a Bar station sharing a Simulation kitchen printer, a Burger (Regular 2.000 / Large 2.400,
 * an Extras group with Cheese 0.250, a recipe of 0.2 kg beef, 0.3 kg for Large), a Cola 0.350 with
 * a barcode and a Water 0.200 — one dining table, the terminal's receipt printer (which drives the
 * drawer) switched to Simulation, and an open shift. Plus the calls the tests repeat.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Application.Cash;
using GalreVik.Application.Orders;
using GalreVik.Application.Payments;
using GalreVik.Application.Printing;
using GalreVik.Application.Security;
using GalreVik.Domain.Common;
using GalreVik.Domain.Devices;
using GalreVik.Domain.Inventory;
using GalreVik.Domain.Menu;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Security;
using GalreVik.Domain.Tables;

namespace GalreVik.Tests.Jobs;

sealed class Sales : IAsyncDisposable
{
    public const string CashierPassword = "Cashier123";
    public required TestHost Host { get; init; }
    public KitchenStation Grill { get; } = new() { NameEn = "Grill", DisplayOrder = 1 };
    public KitchenStation Bar { get; } = new() { NameEn = "Bar", DisplayOrder = 2 };
    public ItemVariant Regular { get; } = new() { NameEn = "Regular", Price = 2.000m, IsDefault = true };
    public ItemVariant Large { get; } = new() { NameEn = "Large", Price = 2.400m };
    public ModifierOption Cheese { get; } = new() { NameEn = "Cheese", Price = 0.250m, MaxQuantity = 2 };
    public ModifierGroup Extras { get; } = new() { NameEn = "Extras", AllowMultiple = true };
    public InventoryItem Beef { get; } = new() { Sku = "BEEF", NameEn = "Beef", UnitCode = "KG", Quantity = 10, AverageCost = 4 };
    public MenuItem Burger { get; private set; } = null!;
    public MenuItem Cola { get; private set; } = null!;
    public MenuItem Water { get; private set; } = null!;
    public DiningTable Table { get; } = new() { Name = "T1" };

    public IOrderService Orders => Host.Get<IOrderService>();
    public IDataStore Store => Host.Get<IDataStore>();

    public static async Task<Sales> StartAsync()
    {
        var s = new Sales { Host = await TestHost.StartAsync() };
        var hw = s.Host.Get<IHardwareConfigService>();
        var terminal = await hw.GetTerminalAsync();
        s.TerminalId = terminal.Id;
        var receipt = (await hw.GetPrintersAsync()).Single(p => p.Id == terminal.ReceiptPrinterId);
        receipt.Connection = PrinterConnection.Simulation;
        await hw.SavePrinterAsync(receipt);
        var kitchen = await hw.SavePrinterAsync(new PrinterDevice { Name = "Kitchen", Role = PrinterRole.Kitchen, Connection = PrinterConnection.Simulation });
        s.Grill.PrinterId = s.Bar.PrinterId = kitchen.Id;

        s.Extras.Options.Add(s.Cheese);
        var mains = new MenuCategory { NameEn = "Mains", KitchenStationId = s.Grill.Id };
        var drinks = new MenuCategory { NameEn = "Drinks", KitchenStationId = s.Bar.Id };
        s.Burger = new MenuItem { CategoryId = mains.Id, NameEn = "Burger", Variants = [s.Regular, s.Large], ModifierGroupIds = [s.Extras.Id] };
        s.Cola = new MenuItem { CategoryId = drinks.Id, NameEn = "Cola", Price = 0.350m, Barcode = "5449000000996" };
        s.Water = new MenuItem { CategoryId = drinks.Id, NameEn = "Water", Price = 0.200m };
        await s.Store.TransactAsync(tx =>
        {
            foreach (Entity e in new Entity[] { s.Grill, s.Bar, mains, drinks, s.Extras, s.Burger, s.Cola, s.Water, s.Beef, s.Table,
                         Recipe(s.Burger, null, 0.2m, s.Beef), Recipe(s.Burger, s.Large.Id, 0.3m, s.Beef) })
                tx.Insert((dynamic)e);
            return Task.CompletedTask;
        });
        s.Host.Get<IEventBus>().Publish(new MenuChanged());
        await s.Host.Get<IShiftService>().OpenAsync(10, null);
        return s;
    }

    static Recipe Recipe(MenuItem item, Guid? variantId, decimal kg, InventoryItem beef) => new()
    {
        MenuItemId = item.Id, VariantId = variantId,
        Ingredients = [new RecipeIngredient { InventoryItemId = beef.Id, Quantity = kg, UnitCode = "KG" }],
    };

    public static AddItemRequest Line(MenuItem item, decimal quantity = 1, ItemVariant? variant = null, params ModifierSelection[] modifiers) =>
        new() { MenuItemId = item.Id, VariantId = variant?.Id, Quantity = quantity, Modifiers = [.. modifiers] };

    /// <summary>A new order of <paramref name="type"/> holding the given lines.</summary>
    public async Task<Order> OrderAsync(OrderType type, params AddItemRequest[] lines)
    {
        var order = await Orders.CreateAsync(new NewOrderRequest { Type = type, TableIds = type == OrderType.DineIn ? [Table.Id] : [] });
        foreach (var line in lines) order = await Orders.AddItemAsync(order.Id, line);
        return order;
    }

    public Task<Order> TakeawayAsync(params AddItemRequest[] lines) => OrderAsync(OrderType.Takeaway, lines);

    public Task<CheckoutResult> PayAsync(Guid orderId, params PaymentLine[] lines) =>
        Host.Get<ICheckoutService>().CompleteAsync(new PaymentRequest { OrderId = orderId, Lines = [.. lines], IdempotencyKey = Guid.NewGuid().ToString("N") });

    /// <summary>Adds and signs in a cashier (max discount 5 %, no void, price, reprint or refund rights).</summary>
    public async Task<User> CashierAsync()
    {
        var user = await Host.AddUserAsync("cashier", CashierPassword);
        await Host.SignInAsync("cashier", CashierPassword);
        return user;
    }

    /// <summary>The administrator's approval of <paramref name="permissions"/>, as the manager dialog asks for it.</summary>
    public Task<ApprovalToken> ApproveAsync(params string[] permissions) =>
        Host.Get<IManagerApprovalService>().ApproveAsync(new ApprovalRequest
        {
            Permissions = permissions, Username = TestHost.AdminUsername, Secret = TestHost.AdminPassword, Reason = "test",
        });

    public async Task<Guid> AdminIdAsync() => (await Store.QueryAsync<User>(u => u.Username == TestHost.AdminUsername)).Single().Id;

    /// <summary>Points this session at another terminal, one with no open shift (false: back to the setup's terminal).</summary>
    public void OtherTerminal(bool other = true) =>
        Host.Get<ISessionContext>().SetTerminal(other ? Guid.NewGuid() : TerminalId, "T");

    public Guid TerminalId { get; private set; }

    public async Task<T> Refused<T>(string code, Func<Task> call) where T : BusinessException
    {
        var ex = await Assert.ThrowsAnyAsync<T>(call);
        Assert.Equal(code, ex.Code);
        return ex;
    }

    public Task<BusinessException> Refused(string code, Func<Task> call) => Refused<BusinessException>(code, call);

    public ValueTask DisposeAsync() => Host.DisposeAsync();
}
