/*
 * Jobs: the menu (items, categories and stations, modifier groups, the QR
 * menu), recipes and food cost, stock items and units, counts and moves, waste, alerts and the
 * movement ledger — each run through the services the pages and dialogs call.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Application.Cash;
using GalreVik.Application.Common;
using GalreVik.Application.Inventory;
using GalreVik.Application.Kitchen;
using GalreVik.Application.Menu;
using GalreVik.Application.Orders;
using GalreVik.Application.Payments;
using GalreVik.Application.Purchasing;
using GalreVik.Application.Tables;
using GalreVik.Domain.Common;
using GalreVik.Domain.Inventory;
using GalreVik.Domain.Menu;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Purchasing;
using GalreVik.Domain.Settings;
using GalreVik.Domain.Tables;

namespace GalreVik.Tests.Jobs;

/// <summary>
/// Exercises the menu, recipe, inventory and QR export services end to end, using a fresh TestHost
/// for every test and mostly comparing error codes and worked quantities and costs. Small static
/// helpers build the fixtures: categories, dishes, stock items with an opening quantity, and orders
/// that open a shift first and are paid in full in cash. This lets each test read as setup, one
/// call under test, then asserts. Sales draw ingredient stock through recipes and modifier options,
/// and later asserts read that stock back through QuantityOf or the movement ledger.
/// </summary>
public sealed class MenuInventoryTests
{
    /// <summary>
    /// Runs the action, requires it to throw a BusinessException or a subclass, and returns its
    /// Code so tests can compare error codes as strings.
    /// </summary>
    static async Task<string> Refused(Func<Task> act) => (await Assert.ThrowsAnyAsync<BusinessException>(act)).Code;

    /// <summary>
    /// Saves a category with only an English name and an optional kitchen station. Most tests use
    /// it just to give a menu item the category it needs.
    /// </summary>
    static Task<MenuCategory> Category(TestHost h, string name, Guid? station = null) =>
        h.Get<IMenuService>().SaveCategoryAsync(new MenuCategory { NameEn = name, KitchenStationId = station });

    /// <summary>
    /// When no category is given, a fresh one named after the dish plus " cat" is created, so each
    /// such call adds its own category.
    /// </summary>
    static async Task<MenuItem> Dish(TestHost h, string name, decimal price, Guid? category = null) =>
        await h.Get<IMenuService>().SaveItemAsync(new MenuItem
        { NameEn = name, Price = price, CategoryId = category ?? (await Category(h, name + " cat")).Id });

    /// <summary>
    /// Saves a stock item whose SKU doubles as its name, passing qty to the service as the opening
    /// quantity. The min and expiry values feed the low-stock and expiring alerts.
    /// </summary>
    static Task<InventoryItem> Stock(TestHost h, string sku, string unit, decimal qty, decimal cost, decimal min = 0, bool expiry = false) =>
        h.Get<IInventoryService>().SaveItemAsync(new InventoryItem
        { Sku = sku, NameEn = sku, UnitCode = unit, AverageCost = cost, MinQuantity = min, TrackExpiry = expiry }, qty);

    /// <summary>
    /// Reads the on-hand quantity by listing all items and picking this id. Single throws if the
    /// item is missing.
    /// </summary>
    static async Task<decimal> QuantityOf(TestHost h, Guid id) =>
        (await h.Get<IInventoryService>().GetItemsAsync()).Single(i => i.Id == id).Quantity;

    /// <summary>A takeaway order as the POS opens it (the POS settings want an open shift first).</summary>
    static async Task<Order> NewOrder(TestHost h)
    {
        // Opens a shift only when none is current, so repeated calls within one test reuse the
        // same shift.
        if (await h.Get<IShiftService>().GetCurrentAsync() is null) await h.Get<IShiftService>().OpenAsync(0, null);
        return await h.Get<IOrderService>().CreateAsync(new NewOrderRequest { Type = OrderType.Takeaway });
    }

    static async Task<Order> Sell(TestHost h, AddItemRequest line)
    {
        // Every sale gets a new order. The line is added and the whole total is paid in cash under
        // a fresh idempotency key, so each payment has its own key.
        var order = await h.Get<IOrderService>().AddItemAsync((await NewOrder(h)).Id, line);
        var paid = await h.Get<IPaymentService>().PayAsync(new PaymentRequest
        { OrderId = order.Id, Lines = [new PaymentLine("cash", order.Total, order.Total)], IdempotencyKey = Guid.NewGuid().ToString() });
        return paid.Order;
    }

    // MenuItemEditorVm.Save → ImportImageAsync + SaveItemAsync; MenuItemsVm "Menu.ToggleStock" → SetOutOfStockAsync; PosVm → AddItemAsync.
    [Fact]
    public async Task MenuItem_SavedWithVariantsImageTaxAndStation_SellsThenOutOfStockIsRefused()
    {
        await using var h = await TestHost.StartAsync();
        var menu = h.Get<IMenuService>();
        var settings = h.Get<ISettingsService>();
        // Tax is enabled before the item is sold. The sold line is then expected to carry the
        // item's rate of 5.
        var tax = settings.Copy<TaxSettings>();
        tax.Enabled = true;
        await settings.SaveCheckedAsync(tax);
        var changes = 0;
        // Counts MenuChanged events raised from here on, and the test expects four by its end.
        using var _ = h.Get<IEventBus>().Subscribe<MenuChanged>(_ => changes++);
        var grill = (await menu.GetStationsAsync()).Single(s => s.NameEn == "Grill");
        var sauce = await menu.SaveModifierGroupAsync(new ModifierGroup { NameEn = "Sauce", Options = [new() { NameEn = "Mayo" }] });
        var png = Path.Combine(h.Dir, "burger.PNG");
        await File.WriteAllBytesAsync(png, [0x89, 0x50, 0x4E, 0x47]);
        // The import copies the file into the images directory and returns the stored file name,
        // which the item then references.
        var image = await menu.ImportImageAsync(png);

        // Three variants are given: an inactive Single, an active Double and a blank one. The
        // asserts expect the blank one to be dropped on save.
        var item = await menu.SaveItemAsync(new MenuItem
        {
            NameEn = "Veggie Burger", CategoryId = (await Category(h, "Burgers")).Id, Price = 1.5m, TaxRate = 5,
            KitchenStationId = grill.Id, ImageFile = image, ModifierGroupIds = [sauce.Id],
            Variants = [new() { NameEn = "Single", Price = 1.5m, IsActive = false }, new() { NameEn = "Double", Price = 2.25m }, new()],
        });

        Assert.Equal(await File.ReadAllBytesAsync(png), await File.ReadAllBytesAsync(Path.Combine(h.Paths.ImagesDirectory, image)));
        // The upper-case .PNG extension comes back lower-cased.
        Assert.EndsWith(".png", image);
        Assert.Equal(new[] { "Single", "Double" }, item.Variants.Select(v => v.NameEn));
        // The inactive Single is not picked as the default; Double is.
        Assert.Equal("Double", item.Variants.Single(v => v.IsDefault).NameEn);
        Assert.Contains((await menu.GetPosMenuAsync()).Items, i => i.Id == item.Id && i.ImageFile == image);
        var order = await h.Get<IOrderService>().AddItemAsync((await NewOrder(h)).Id, new AddItemRequest { MenuItemId = item.Id });
        var line = Assert.Single(order.Items);
        // With no variant in the request, the line takes the default variant's 2.25, the item's
        // tax rate of 5 and its Grill station.
        Assert.Equal((2.25m, 5m, (Guid?)grill.Id), (line.UnitPrice, line.TaxRate, line.KitchenStationId));

        await menu.SetOutOfStockAsync(item.Id, true);
        Assert.True((await menu.GetPosMenuAsync()).Items.Single(i => i.Id == item.Id).IsOutOfStock);
        // Once marked out of stock, the item is flagged on the POS menu, and adding it again is
        // refused with Err.Menu.OutOfStock.
        Assert.Equal("Err.Menu.OutOfStock", await Refused(() =>
            h.Get<IOrderService>().AddItemAsync(order.Id, new AddItemRequest { MenuItemId = item.Id })));
        Assert.Equal(4, changes);
    }

    [Fact]
    public async Task MenuItem_Mistakes_AreRefused()
    {
        await using var h = await TestHost.StartAsync();
        var menu = h.Get<IMenuService>();
        var cat = await Category(h, "Drinks");
        var gif = Path.Combine(h.Dir, "x.gif");
        await File.WriteAllBytesAsync(gif, [1]);
        await Dish(h, "Tea", 0.3m, cat.Id);
        // Cola's SKU C1 is the code that the Juice variant's barcode collides with below.
        await menu.SaveItemAsync(new MenuItem { NameEn = "Cola", CategoryId = cat.Id, Sku = "C1" });

        // A name made only of whitespace counts as missing.
        Assert.Equal("Err.Required", await Refused(() => menu.SaveItemAsync(new MenuItem { CategoryId = cat.Id, NameEn = " " })));
        // The import refuses the .gif file by its type.
        Assert.Equal("Err.Image.Type", await Refused(() => menu.ImportImageAsync(gif)));
        Assert.Equal("Err.Menu.CategoryRequired", await Refused(() => menu.SaveItemAsync(new MenuItem { NameEn = "Juice" })));
        // The barcode " c1 " matches Cola's SKU C1 after trimming and ignoring case, so item SKUs
        // and variant barcodes are checked against each other.
        Assert.Equal("Err.Menu.DuplicateCode", await Refused(() => menu.SaveItemAsync(new MenuItem
        { NameEn = "Juice", CategoryId = cat.Id, Variants = [new() { NameEn = "Big", Barcode = " c1 " }] })));

        // Two managers open Tea; the first one's save is not overwritten by the other's older copy.
        var first = (await menu.GetItemsAsync()).Single(i => i.NameEn == "Tea");
        var second = (await menu.GetItemsAsync()).Single(i => i.NameEn == "Tea");
        first.Price = 0.4m;
        await menu.SaveItemAsync(first);
        // The second copy is stale after the first save, so saving it is refused instead of
        // putting the price back to 0.3.
        Assert.Equal("Err.Concurrency", await Refused(() => menu.SaveItemAsync(second)));
    }

    // StationsVm / CategoriesVm → SaveStationAsync / SaveCategoryAsync; the next sale's ticket goes to the category's station.
    [Fact]
    public async Task CategoryStation_RoutesTheTicketToThatStation()
    {
        await using var h = await TestHost.StartAsync();
        var menu = h.Get<IMenuService>();
        var bar = await menu.SaveStationAsync(new KitchenStation { NameEn = "Bar2", DisplayOrder = 5 });
        // Cola's category points at Bar2, and the item itself sets no station.
        var cola = await Dish(h, "Cola", 0.25m, (await Category(h, "Drinks", bar.Id)).Id);

        var order = await h.Get<IOrderService>().AddItemAsync((await NewOrder(h)).Id, new AddItemRequest { MenuItemId = cola.Id });
        await h.Get<IOrderService>().SendToKitchenAsync(order.Id);

        // Sending the order yields one ticket on Bar2, the station taken from the category.
        var ticket = Assert.Single(await h.Get<IKitchenService>().GetTicketsAsync(bar.Id, false));
        Assert.Equal((order.Id, "Bar2"), (ticket.OrderId, ticket.StationNameEn));
        // A station naming a printer id that does not exist is refused with Err.NotFound.
        Assert.Equal("Err.NotFound", await Refused(() => menu.SaveStationAsync(new KitchenStation { NameEn = "Pass", PrinterId = Guid.NewGuid() })));
        // " drinks " clashes with the existing Drinks category after trimming and ignoring case.
        Assert.Equal("Err.Menu.DuplicateCategory", await Refused(() => Category(h, " drinks ")));
    }

    // ModifierGroupEditorVm (IngredientsDialogVm for an option) → SaveModifierGroupAsync; the option's ingredient leaves stock when sold.
    [Fact]
    public async Task ModifierOption_WithIngredient_IsOfferedAndDrawsItsStock()
    {
        await using var h = await TestHost.StartAsync();
        var menu = h.Get<IMenuService>();
        var cheese = await Stock(h, "ING-CHS", "PCS", 10, 0.05m);
        var option = new ModifierOption { NameEn = "Extra Cheese", Price = 0.2m, Ingredients = [new() { InventoryItemId = cheese.Id, Quantity = 1, UnitCode = "PCS" }] };
        // The blank second option is expected to be dropped, leaving Extra Cheese as the only
        // option offered.
        var group = await menu.SaveModifierGroupAsync(new ModifierGroup { NameEn = "Extras", AllowMultiple = true, Options = [option, new()] });
        var burger = await Dish(h, "Burger", 1.5m);
        burger.ModifierGroupIds = [group.Id];
        await menu.SaveItemAsync(burger);

        // GroupsFor resolves, from the POS menu, the modifier groups attached to the burger.
        var offered = (await menu.GetPosMenuAsync()).GroupsFor((await menu.GetPosMenuAsync()).Items.Single(i => i.Id == burger.Id));
        Assert.Equal("Extra Cheese", Assert.Single(Assert.Single(offered).Options).NameEn);
        // Two burgers with the option draw one PCS of cheese each, so 10 − 2 = 8 remain.
        await Sell(h, new AddItemRequest { MenuItemId = burger.Id, Quantity = 2, Modifiers = [new(group.Id, option.Id)] });
        Assert.Equal(8, await QuantityOf(h, cheese.Id));

        // Setting the ingredient quantity to zero and saving again is refused as not positive.
        option.Ingredients[0].Quantity = 0;
        Assert.Equal("Err.Value.Positive", await Refused(() => menu.SaveModifierGroupAsync(group)));
    }

    [Theory]
    [InlineData(false, 0, "Err.Modifier.NoOptions")]
    [InlineData(true, 2, "Err.Modifier.MinMax")]
    public async Task ModifierGroup_ThatCannotBeSatisfied_IsRefused(bool withOption, int min, string code)
    {
        await using var h = await TestHost.StartAsync();
        // A required group with no options, or with one option but a minimum of 2 selections,
        // cannot be satisfied and is refused with the matching code.
        var group = new ModifierGroup
        { NameEn = "Sides", IsRequired = true, AllowMultiple = true, MinSelections = min, Options = withOption ? [new() { NameEn = "Rice" }] : [] };
        Assert.Equal(code, await Refused(() => h.Get<IMenuService>().SaveModifierGroupAsync(group)));
    }

    // QrMenuDialogVm.Generate → SaveCheckedAsync(QrMenuSettings) → IQrMenuService.ExportAsync(folder).
    [Fact]
    public async Task QrMenuExport_WritesMenuCardsAndQr_WithoutOutOfStockItems()
    {
        await using var h = await TestHost.StartAsync();
        var settings = h.Get<ISettingsService>();
        var qr = settings.Copy<QrMenuSettings>();
        // The URL with surrounding spaces is accepted. Later, the relative "menu" is refused with
        // Err.Qr.Url.
        qr.MenuUrl = " https://example.test/menu ";
        await settings.SaveCheckedAsync(qr);
        var tables = h.Get<ITableService>();
        var area = (await tables.GetAreasAsync())[0];
        // Two of the three tables are active, and only those are expected to get cards.
        foreach (var (name, active) in new[] { ("1", true), ("2", true), ("3", false) })
            await tables.SaveTableAsync(new DiningTable { AreaId = area.Id, Name = name, IsActive = active });
        var cat = await Category(h, "Mains");
        var png = Path.Combine(h.Dir, "kabsa.png");
        await File.WriteAllBytesAsync(png, [0x89, 0x50, 0x4E, 0x47]);
        var image = await h.Get<IMenuService>().ImportImageAsync(png);
        await h.Get<IMenuService>().SaveItemAsync(new MenuItem { NameEn = "Kabsa", Price = 3m, CategoryId = cat.Id, ImageFile = image });
        var gone = await Dish(h, "Mandi", 3.5m, cat.Id);
        await h.Get<IMenuService>().SetOutOfStockAsync(gone.Id, true);
        var folder = Path.Combine(h.Dir, "qr");

        var result = await h.Get<IQrMenuService>().ExportAsync(folder);

        // Items counts only Kabsa, because Mandi is out of stock. Tables counts the two active
        // tables.
        Assert.Equal((1, 2), (result.Items, result.Tables));
        var index = await File.ReadAllTextAsync(Path.Combine(folder, "menu", "index.html"));
        Assert.Contains("Kabsa", index);
        Assert.DoesNotContain("Mandi", index);
        Assert.Contains("images/" + image, index);
        Assert.True(File.Exists(Path.Combine(folder, "menu", "images", image)));
        // Splitting on the card class marker gives one more piece than there are cards, hence the
        // minus one; two cards are expected for two active tables.
        Assert.Equal(2, (await File.ReadAllTextAsync(Path.Combine(folder, "qr-cards.html"))).Split("class=\"card\"").Length - 1);
        Assert.True(new FileInfo(Path.Combine(folder, "menu-qr.png")).Length > 0);

        qr.MenuUrl = "menu";
        await settings.SaveCheckedAsync(qr);
        Assert.Equal("Err.Qr.Url", await Refused(() => h.Get<IQrMenuService>().ExportAsync(folder)));
    }

    // RecipesVm → GetItemsAsync, GetRecipesAsync, EditIngredients → SaveRecipeAsync, CostAsync (cost, food cost % of the target price).
    [Fact]
    public async Task Recipe_PerVariant_IsCostedFromAverageCostsAndDrawsStockWhenSold()
    {
        await using var h = await TestHost.StartAsync();
        var recipes = h.Get<IRecipeService>();
        var bun = await Stock(h, "ING-BUN", "PCS", 20, 0.1m);
        var beef = await Stock(h, "ING-BEEF", "KG", 10, 2.8m);
        var burger = await h.Get<IMenuService>().SaveItemAsync(new MenuItem
        {
            NameEn = "Classic Burger", CategoryId = (await Category(h, "Burgers")).Id, Price = 2m,
            Variants = [new() { NameEn = "Regular", Price = 2m }, new() { NameEn = "Large", Price = 3m }],
        });
        // Only the Regular variant gets a recipe; Large stays without one.
        var regular = burger.Variants[0];

        await recipes.SaveRecipeAsync(new Recipe
        {
            MenuItemId = burger.Id, VariantId = regular.Id,
            Ingredients = [new() { InventoryItemId = bun.Id, Quantity = 1, UnitCode = "PCS" }, new() { InventoryItemId = beef.Id, Quantity = 150, UnitCode = "G" }],
        });

        var saved = Assert.Single(await recipes.GetRecipesAsync(burger.Id));
        // The bun costs 1 PCS × 0.1 = 0.10, and the beef is 150 G = 0.15 KG × 2.8 = 0.42, giving
        // 0.52. StockQuantity is the amount in the stock item's own unit, 0.15 KG.
        var costing = await recipes.CostAsync(saved.Ingredients);
        Assert.Equal(0.52m, costing.Cost);
        Assert.Equal(0.15m, costing.Lines.Single(l => l.Item.Id == beef.Id).StockQuantity);
        var row = (await recipes.GetFoodCostAsync()).Single(r => r.Variant?.Id == regular.Id);
        // The food cost percent is 0.52 / 2.00, Regular's price, which gives 26.
        Assert.Equal((0.52m, 26m, true), (row.Cost, row.FoodCostPercent, row.HasRecipe));
        Assert.False((await recipes.GetFoodCostAsync()).Single(r => r.Variant?.Id == burger.Variants[1].Id).HasRecipe);

        await Sell(h, new AddItemRequest { MenuItemId = burger.Id, VariantId = regular.Id });
        // One Regular sold draws 1 bun (20 → 19) and 0.15 KG of beef (10 → 9.85).
        Assert.Equal((19m, 9.85m), (await QuantityOf(h, bun.Id), await QuantityOf(h, beef.Id)));
    }

    [Fact]
    public async Task Recipe_Mistakes_AreRefused()
    {
        await using var h = await TestHost.StartAsync();
        var recipes = h.Get<IRecipeService>();
        var bun = await Stock(h, "ING-BUN", "PCS", 20, 0.1m);
        var fries = await Dish(h, "Fries", 0.75m);
        Recipe Of(decimal qty, string unit) => new() { MenuItemId = fries.Id, Ingredients = [new() { InventoryItemId = bun.Id, Quantity = qty, UnitCode = unit }] };
        // This recipe is saved with an empty unit, and its line is later read back with the stock
        // item's PCS.
        await recipes.SaveRecipeAsync(Of(1, ""));

        Assert.Equal("Err.Value.Positive", await Refused(() => recipes.SaveRecipeAsync(Of(0, "PCS"))));
        // A second recipe for the same item with no variant is refused as a duplicate.
        Assert.Equal("Err.Recipe.Duplicate", await Refused(() => recipes.SaveRecipeAsync(Of(1, "PCS"))));
        var other = await Dish(h, "Wedges", 0.9m);
        // Grams cannot convert to the PCS stock item, so the Wedges recipe is refused.
        Assert.Equal("Err.Unit.NoConversion", await Refused(() => recipes.SaveRecipeAsync(new Recipe
        { MenuItemId = other.Id, Ingredients = [new() { InventoryItemId = bun.Id, Quantity = 5, UnitCode = "G" }] })));
        Assert.Equal("PCS", Assert.Single(await recipes.GetRecipesAsync(fries.Id)).Ingredients[0].UnitCode);
    }

    // UnitsVm → SaveUnitAsync; InventoryItemsVm "Inv.AddItem" → SaveItemAsync(item, openingQty).
    [Fact]
    public async Task StockItem_WithOpeningStockAndPackUnit_IsSavedAndValued()
    {
        await using var h = await TestHost.StartAsync();
        var inventory = h.Get<IInventoryService>();
        // The code " bag " is stored trimmed and upper-cased as BAG.
        var bag = await inventory.SaveUnitAsync(new UnitOfMeasure { Code = " bag ", NameEn = "Bag", Dimension = UnitDimension.Count, FactorToBase = 1, IsPackaging = true });
        Assert.Contains(await inventory.GetUnitsAsync(), u => u.Code == "BAG" && u.IsPackaging);

        var onion = await inventory.SaveItemAsync(new InventoryItem
        { Sku = "ING-ONI", NameEn = "Onion", UnitCode = "KG", AverageCost = 0.3m, PackUnits = [new() { UnitCode = bag.Code, Factor = 10 }] }, 5);

        var row = (await inventory.GetItemsAsync()).Single(i => i.Id == onion.Id);
        // The stock value is 5 × 0.3 = 1.5, and the opening movement records the same quantity and
        // cost.
        Assert.Equal((5m, 1.5m), (row.Quantity, row.Quantity * row.AverageCost));
        var opening = Assert.Single(await inventory.GetMovementsAsync(new MovementQuery { ItemId = onion.Id }));
        Assert.Equal((StockMovementType.OpeningBalance, 5m, 0.3m), (opening.Type, opening.Quantity, opening.UnitCost));
        // An edit never moves quantity or a set average cost.
        row.AverageCost = 9;
        row.Quantity = 99;
        // Quantity, average cost and a new opening of 7 are all passed, yet the stored item keeps
        // 5 and 0.3.
        await inventory.SaveItemAsync(row, 7);
        Assert.Equal((5m, 0.3m), ((await inventory.GetItemsAsync()).Single(i => i.Id == onion.Id) is var r ? (r.Quantity, r.AverageCost) : default));
    }

    [Fact]
    public async Task StockItemAndUnit_Mistakes_AreRefused()
    {
        await using var h = await TestHost.StartAsync();
        var inventory = h.Get<IInventoryService>();
        await Stock(h, "ING-ONI", "KG", 0, 0);
        var kg = (await inventory.GetUnitsAsync()).Single(u => u.Code == "KG");

        Assert.Equal("Err.Required", await Refused(() => Stock(h, " ", "KG", 0, 0)));
        // SKUs compare without case, so ing-oni clashes with ING-ONI.
        Assert.Equal("Err.Inventory.DuplicateSku", await Refused(() => Stock(h, "ing-oni", "KG", 0, 0)));
        Assert.Equal("Err.Unit.Unknown", await Refused(() => Stock(h, "ING-X", "CRATE", 0, 0)));
        // Unit codes also compare without case, so kg clashes with the existing KG.
        Assert.Equal("Err.Unit.Duplicate", await Refused(() => inventory.SaveUnitAsync(new UnitOfMeasure { Code = "kg", FactorToBase = 1 })));
        kg.NameEn = "Kilo";
        // Renaming a built-in unit is allowed, but changing its dimension is refused with
        // Err.Unit.System, leaving Mass in place alongside the new name.
        await inventory.SaveUnitAsync(kg);
        kg.Dimension = UnitDimension.Volume;
        Assert.Equal("Err.Unit.System", await Refused(() => inventory.SaveUnitAsync(kg)));
        Assert.Equal((UnitDimension.Mass, "Kilo"), (await inventory.GetUnitsAsync()).Single(u => u.Code == "KG") is var u ? (u.Dimension, u.NameEn) : default);
    }

    // StockCountDialogVm → AdjustAsync; StockMoveDialogVm → ManualEntryAsync / TransferAsync.
    [Fact]
    public async Task CountManualEntryAndTransfer_PostNumberedAdjustments()
    {
        await using var h = await TestHost.StartAsync();
        var inventory = h.Get<IInventoryService>();
        var beef = await Stock(h, "ING-BEEF", "KG", 25, 2.8m);

        var count = await inventory.AdjustAsync([new StockCountLine(beef.Id, 24)], "Monthly count");
        // Counting 24 against 25 on hand gives a difference of −1 and a value change of −1 × 2.8 =
        // −2.8.
        Assert.Equal(("ADJ-000001", -1m, -2.8m), (count.Number, count.Lines.Single().Difference, count.ValueChange));

        // Adding 500 G at 0.003 per G gives +0.5 KG, valued at 500 × 0.003 = 1.5. The entry takes
        // the next ADJ number.
        var entry = await inventory.ManualEntryAsync([new StockMoveLine(beef.Id, 500, "G", 0.003m)], "Found in freezer");
        Assert.Equal(("ADJ-000002", 0.5m, 1.5m), (entry.Number, entry.Lines.Single().Difference, entry.ValueChange));

        // Passing false moves stock out, so 24 + 0.5 − 2.5 = 22 remain. Transfers are numbered in
        // their own TR sequence.
        var transfer = await inventory.TransferAsync([new StockMoveLine(beef.Id, 2.5m, "KG")], false, "Branch 2", "Lend");
        Assert.Equal(("TR-000001", true, "Branch 2", 22m), (transfer.Number, transfer.IsTransfer, transfer.TransferLocation, await QuantityOf(h, beef.Id)));
        // The expected value change is −2.5 × 2.8 = −7.0.
        Assert.Equal(-2.5m * 2.8m, transfer.ValueChange);
        // The list holds the count, the manual entry and the transfer.
        Assert.Equal(3, (await inventory.GetAdjustmentsAsync()).Count);

        Assert.Equal("Err.Reason.Required", await Refused(() => inventory.AdjustAsync([new StockCountLine(beef.Id, 1)], " ")));
        // A transfer with an empty location is refused as missing a required value.
        Assert.Equal("Err.Required", await Refused(() => inventory.TransferAsync([new StockMoveLine(beef.Id, 1, "KG")], true, "", "x")));
        Assert.Equal("Err.Value.Positive", await Refused(() => inventory.TransferAsync([new StockMoveLine(beef.Id, -1, "KG")], true, "B", "x")));
        Assert.Equal("Err.Lines.Empty", await Refused(() => inventory.ManualEntryAsync([], "x")));
    }

    // WasteDialogVm.Save → RecordWasteAsync (ingredient in a unit of its own, or a menu item through its recipe); WasteVm → GetWasteAsync.
    [Fact]
    public async Task Waste_OfAnIngredientAndOfAMenuItem_LeavesStockAtEstimatedCost()
    {
        await using var h = await TestHost.StartAsync();
        var inventory = h.Get<IInventoryService>();
        var tomato = await Stock(h, "ING-TOM", "KG", 4, 0.45m);
        var potato = await Stock(h, "ING-POT", "KG", 10, 0.2m);
        var fries = await Dish(h, "French Fries", 0.75m);
        await h.Get<IRecipeService>().SaveRecipeAsync(new Recipe
        { MenuItemId = fries.Id, Ingredients = [new() { InventoryItemId = potato.Id, Quantity = 150, UnitCode = "G" }] });
        // Uses the code of the first configured waste reason.
        var reason = h.Get<ISettingsService>().Current<PosSettings>().WasteReasons[0].Code;

        var spoiled = await inventory.RecordWasteAsync(new WasteRequest
        { Source = WasteSource.InventoryItem, ItemId = tomato.Id, Quantity = 500, UnitCode = "G", ReasonCode = reason });
        var dropped = await inventory.RecordWasteAsync(new WasteRequest
        { Source = WasteSource.MenuItem, ItemId = fries.Id, Quantity = 2, ReasonCode = reason });

        // 500 G of tomato is 0.5 KG × 0.45 = 0.225, leaving 4 − 0.5 = 3.5 KG.
        Assert.Equal(("WST-000001", 0.225m, 3.5m), (spoiled.Number, spoiled.EstimatedCost, await QuantityOf(h, tomato.Id)));
        // Two portions of fries draw 2 × 150 G = 0.3 KG of potato, costing 0.3 × 0.2 = 0.06 and
        // leaving 9.7. Menu-item waste is recorded in PCS.
        Assert.Equal((0.06m, "PCS", 9.7m), (dropped.EstimatedCost, dropped.UnitCode, await QuantityOf(h, potato.Id)));
        Assert.Equal(2, (await inventory.GetWasteAsync(DateOnly.MinValue, DateOnly.MaxValue)).Count);
        // With no quantity the request is refused as not positive. With a quantity but no reason
        // code it is refused for the missing reason.
        Assert.Equal("Err.Value.Positive", await Refused(() => inventory.RecordWasteAsync(new WasteRequest { ItemId = tomato.Id, ReasonCode = reason })));
        Assert.Equal("Err.Reason.Required", await Refused(() => inventory.RecordWasteAsync(new WasteRequest { ItemId = tomato.Id, Quantity = 1 })));
    }

    // A sent line voided as waste is recorded against its menu item.
    [Fact]
    public async Task VoidedSentLine_IsWastedAsAMenuItem()
    {
        await using var h = await TestHost.StartAsync();
        var potato = await Stock(h, "ING-POT", "KG", 10, 0.2m);
        var fries = await Dish(h, "French Fries", 0.75m);
        await h.Get<IRecipeService>().SaveRecipeAsync(new Recipe
        { MenuItemId = fries.Id, Ingredients = [new() { InventoryItemId = potato.Id, Quantity = 0.15m, UnitCode = "KG" }] });
        var orders = h.Get<IOrderService>();
        var order = await orders.AddItemAsync((await NewOrder(h)).Id, new AddItemRequest { MenuItemId = fries.Id });
        await orders.SendToKitchenAsync(order.Id);

        // Removing a line already sent to the kitchen, with a void reason, records one waste entry
        // for the fries: 0.15 KG × 0.2 = 0.03.
        await orders.RemoveLineAsync(order.Id, order.Items[0].Id, new VoidRequest("other", "Dropped"));

        var waste = Assert.Single(await h.Get<IInventoryService>().GetWasteAsync(DateOnly.MinValue, DateOnly.MaxValue));
        Assert.Equal((WasteSource.MenuItem, fries.Id, 0.03m), (waste.Source, waste.SourceItemId, waste.EstimatedCost));
    }

    // StockAlertsVm → GetAlertsAsync; MovementsVm / MovementsDialogVm → GetMovementsAsync.
    [Fact]
    public async Task Alerts_ShowLowOutAndExpiring_AndTheLedgerShowsASaleWithItsBalance()
    {
        await using var h = await TestHost.StartAsync();
        var inventory = h.Get<IInventoryService>();
        var oranges = await Stock(h, "ING-ORA", "KG", 3, 0.5m, min: 5);
        await Stock(h, "ING-LEM", "KG", 0, 0.5m);
        var milk = await Stock(h, "ING-MLK", "L", 0, 0.4m, expiry: true);
        // Sugar sits at 10, above its minimum of 2, so it gets no alert.
        await Stock(h, "ING-SUG", "KG", 10, 0.3m, min: 2);
        var supplier = await h.Get<IPurchasingService>().SaveSupplierAsync(new Supplier { NameEn = "Dairy Co" });
        var soon = DateOnly.FromDateTime(DateTime.Now).AddDays(1);
        // Receiving 6 L with an expiry date of tomorrow makes the milk an expiring item.
        await h.Get<IPurchasingService>().ReceiveAsync(new ReceiveRequest
        { SupplierId = supplier.Id, Lines = [new() { ItemId = milk.Id, ItemName = "Milk", UnitCode = "L", Quantity = 6, UnitCost = 0.4m, ExpiryDate = soon }] });

        var alerts = await inventory.GetAlertsAsync();
        // The expected order is out of stock first, then low (3 below its minimum of 5), then
        // expiring.
        Assert.Equal(new[] { "Out:ING-LEM", "Low:ING-ORA", "Expiring:ING-MLK" }, alerts.Select(a => a.Kind + ":" + a.Item.Sku));
        Assert.Equal((6m, (DateOnly?)soon), (alerts[2].Quantity, alerts[2].ExpiryDate));

        var juice = await Dish(h, "Orange Juice", 1m);
        await h.Get<IRecipeService>().SaveRecipeAsync(new Recipe
        { MenuItemId = juice.Id, Ingredients = [new() { InventoryItemId = oranges.Id, Quantity = 400, UnitCode = "G" }] });
        // Two juices draw 2 × 400 G = 0.8 KG of oranges, leaving 3 − 0.8 = 2.2.
        var sold = await Sell(h, new AddItemRequest { MenuItemId = juice.Id, Quantity = 2 });

        var ledger = await inventory.GetMovementsAsync(new MovementQuery { ItemId = oranges.Id });
        // The newest movement comes first. The consumption carries the order number as its
        // reference, together with the balance left after it.
        Assert.Equal((StockMovementType.RecipeConsumption, -0.8m, 2.2m, sold.Number), (ledger[0].Type, ledger[0].Quantity, ledger[0].BalanceAfter, ledger[0].ReferenceNumber));
        Assert.Equal(StockMovementType.OpeningBalance, ledger[1].Type);
        // Filtering by type finds only this sale's consumption.
        Assert.Equal(oranges.Id, Assert.Single(await inventory.GetMovementsAsync(new MovementQuery { Type = StockMovementType.RecipeConsumption })).ItemId);

        await h.AddUserAsync("till", "Till12345");
        // A user added without a role argument is refused access to the ledger.
        await h.SignInAsync("till", "Till12345");
        Assert.Equal("Err.Permission", await Refused(() => inventory.GetMovementsAsync(new MovementQuery())));
    }
}
