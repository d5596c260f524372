/*
 * Guards run first: demo mode, then the "settings.manage" permission, then the menu check. After
 * that, everything is written inside a single TransactAsync callback. Local helper functions
 * insert each entity and return it, so later steps can reference its Id: suppliers feed stock
 * items, stock items feed modifier options and recipes, and categories point at kitchen stations.
 * Kitchen stations, table areas and roles are read from the store rather than created, so they
 * must already exist. Demo logins are collected into a list during the callback, and change events
 * are published only after the transaction returns.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Application.Audit;
using GalreVik.Domain.Common;
using GalreVik.Domain.Customers;
using GalreVik.Domain.Inventory;
using GalreVik.Domain.Menu;
using GalreVik.Domain.Purchasing;
using GalreVik.Domain.Security;
using GalreVik.Domain.Settings;
using GalreVik.Domain.Tables;

namespace GalreVik.Application.Common;

/// <summary>
/// Creates the demo data set once per database and reports the logins it created, with their plain
/// passwords and PINs.
/// </summary>
public sealed class DemoDataService : IDemoDataService
{
    private readonly ServiceCore _core;
    private readonly IAppPaths _paths;
    private readonly IPasswordHasher _hasher;

    public DemoDataService(ServiceCore core, IAppPaths paths, IPasswordHasher hasher)
    {
        _core = core;
        _paths = paths;
        _hasher = hasher;
    }

    /// <summary>
    /// Reflects the demo flag from the app paths; GenerateAsync enforces the same flag itself, so
    /// callers cannot bypass it by skipping this check.
    /// </summary>
    public bool IsAvailable => _paths.IsDemo;

    /// <summary>
    /// Any single menu item counts, so a database with a menu entered by hand is treated the same
    /// as one that already holds demo data.
    /// </summary>
    public async Task<bool> HasMenuAsync(CancellationToken ct = default)
        => await _core.Store.CountAsync<MenuItem>(ct: ct) > 0;

    public async Task<IReadOnlyList<DemoAccount>> GenerateAsync(CancellationToken ct = default)
    {
        // The checks run in a fixed order: demo mode, then permission, then the database count, so
        // a non-demo install fails before any authorization or query happens.
        if (!_paths.IsDemo) throw new BusinessException("Err.Demo.OnlyInDemo");
        _core.Auth.Demand("settings.manage");

        // This makes generation one-shot: once the first run's items exist, every later call
        // throws here instead of inserting duplicate suppliers, SKUs and users.
        if (await HasMenuAsync(ct)) throw new BusinessException("Err.Demo.AlreadyGenerated");

        // Filled inside the transaction callback and returned only after the whole transaction
        // completes.
        var accounts = new List<DemoAccount>();
        await _core.Store.TransactAsync(async tx =>
        {
            // Stations are sorted by DisplayOrder so the integer indexes used by Category map to a
            // stable order.
            var stations = (await tx.QueryAsync<KitchenStation>())
                .OrderBy(s => s.DisplayOrder).ToList();
            // Falls back to the first station when the index is out of range, and to null when
            // there are no stations. For example, with two stations, Station(3) yields the first
            // station's Id.
            Guid? Station(int index) => stations.Count > index ? stations[index].Id
                : stations.FirstOrDefault()?.Id;

            // ---------------- Suppliers ----------------
            var meatSup = new Supplier { NameEn = "Demo Meat Supplier", NameAr = "مورد لحوم تجريبي",
                Phone = "22220001", ContactPerson = "Sales", Email = "orders@supplier.example" };
            var vegSup = new Supplier { NameEn = "Demo Vegetables Supplier", NameAr = "مورد خضار تجريبي",
                Phone = "22220002", ContactPerson = "Sales" };
            var drinkSup = new Supplier { NameEn = "Demo Drinks Supplier", NameAr = "مورد مشروبات تجريبي", Phone = "22220003" };
            // Suppliers are inserted before any stock item so the SupplierId values set in Stock
            // refer to rows in the same transaction.
            foreach (var s in new[] { meatSup, vegSup, drinkSup }) tx.Insert(s);

            // ---------------- Inventory ----------------
            InventoryItem Stock(string sku, string en, string ar, string unit, decimal qty, decimal cost,
                decimal min, InventoryItemType type, Supplier supplier,
                params PackUnit[] packs)
            {
                // Average and last purchase cost both start at the single given cost, since there
                // is no purchase history yet.
                var item = new InventoryItem
                {
                    Sku = sku, NameEn = en, NameAr = ar, UnitCode = unit,
                    Quantity = qty, AverageCost = cost, LastPurchaseCost = cost, MinQuantity = min,
                    Type = type, SupplierId = supplier.Id, PackUnits = packs.ToList(),
                };
                tx.Insert(item);
                // Each item gets an Opening movement whose BalanceAfter equals the starting
                // quantity, so the movement history agrees with Quantity from the first entry.
                tx.Insert(new InventoryTransaction
                {
                    ItemId = item.Id, ItemName = en, Type = StockMovementType.OpeningBalance,
                    Quantity = qty, UnitCost = cost, BalanceAfter = qty,
                    ReferenceType = "Demo", ReferenceNumber = "DEMO",
                    BusinessDate = _core.BusinessDate(tx.Now), UserId = _core.User.UserId, UserName = _core.User.Username,
                });
                return item;
            }

            // Pack units add a larger counting unit; a PACK with Factor 12 stands for 12 PCS, so
            // the 200 buns equal 16 full packs plus 8 loose buns.
            var bun = Stock("ING-BUN", "Burger Bun", "خبز برجر", "PCS", 200, 0.050m, 40, InventoryItemType.Ingredient, vegSup,
                new PackUnit { UnitCode = "PACK", Factor = 12 });
            var beef = Stock("ING-BEEF", "Beef Patty Meat", "لحم برجر", "KG", 25, 2.800m, 5, InventoryItemType.Ingredient, meatSup);
            var chicken = Stock("ING-CHK", "Chicken Breast", "صدر دجاج", "KG", 20, 1.900m, 5, InventoryItemType.Ingredient, meatSup);
            var cheese = Stock("ING-CHS", "Cheese Slice", "شريحة جبن", "PCS", 300, 0.040m, 50, InventoryItemType.Ingredient, vegSup,
                new PackUnit { UnitCode = "PACK", Factor = 20 });
            var lettuce = Stock("ING-LET", "Lettuce", "خس", "KG", 6, 0.600m, 2, InventoryItemType.Ingredient, vegSup);
            var tomato = Stock("ING-TOM", "Tomato", "طماطم", "KG", 8, 0.450m, 2, InventoryItemType.Ingredient, vegSup);
            var sauce = Stock("ING-SAU", "House Sauce", "صوص المطعم", "L", 10, 1.200m, 2, InventoryItemType.Ingredient, vegSup);
            var potato = Stock("ING-POT", "Frozen Fries", "بطاطس مجمدة", "KG", 40, 0.700m, 10, InventoryItemType.Ingredient, vegSup);
            var cola = Stock("FIN-COLA", "Cola Can", "علبة كولا", "PCS", 96, 0.110m, 24, InventoryItemType.FinishedProduct, drinkSup,
                new PackUnit { UnitCode = "BOX", Factor = 24 });
            var water = Stock("FIN-WAT", "Water Bottle", "قارورة ماء", "PCS", 60, 0.050m, 24, InventoryItemType.FinishedProduct, drinkSup,
                new PackUnit { UnitCode = "BOX", Factor = 24 });
            var orange = Stock("ING-ORG", "Fresh Oranges", "برتقال طازج", "KG", 3, 0.500m, 5, InventoryItemType.Ingredient, vegSup);
            var cup = Stock("PKG-CUP", "Takeaway Cup", "كوب سفري", "PCS", 500, 0.015m, 100, InventoryItemType.Packaging, vegSup);
            var milk = Stock("ING-MLK", "Milk", "حليب", "L", 12, 0.400m, 4, InventoryItemType.Ingredient, vegSup);
            var cake = Stock("ING-CHO", "Chocolate Cake", "كيكة شوكولاتة", "PCS", 16, 0.600m, 4, InventoryItemType.FinishedProduct, vegSup);

            // ---------------- Categories / modifiers ----------------
            MenuCategory Category(string en, string ar, int order, string color, int station)
            {
                var category = new MenuCategory { NameEn = en, NameAr = ar, DisplayOrder = order, Color = color, KitchenStationId = Station(station) };
                tx.Insert(category);
                return category;
            }

            // The last argument is a station index, not an Id; Burgers asks for the second station
            // by DisplayOrder and falls back as Station describes.
            var burgers = Category("Burgers", "برجر", 1, "#E0752D", 1);
            var chickenCat = Category("Chicken", "دجاج", 2, "#C9A227", 0);
            var sides = Category("Sides", "أطباق جانبية", 3, "#6B8E23", 0);
            var drinks = Category("Drinks", "مشروبات", 4, "#2D8CC4", 2);
            var desserts = Category("Desserts", "حلويات", 5, "#B0569C", 3);

            // Add-ons allow several options and a quantity per option, capped per option by
            // MaxQuantity and for the group by MaxSelections. Each option carries its own
            // ingredients, so choosing one also names the stock it uses.
            var addons = new ModifierGroup
            {
                NameEn = "Add-ons", NameAr = "إضافات", AllowMultiple = true, AllowQuantity = true,
                MaxSelections = 5, DisplayOrder = 1,
                Options = new List<ModifierOption>
                {
                    new() { NameEn = "Cheese", NameAr = "جبن", Price = 0.150m, MaxQuantity = 3,
                        Ingredients = new List<RecipeIngredient> { new() { InventoryItemId = cheese.Id, Quantity = 1m, UnitCode = "PCS" } } },
                    new() { NameEn = "Extra Sauce", NameAr = "صوص إضافي", Price = 0.100m, MaxQuantity = 2,
                        Ingredients = new List<RecipeIngredient> { new() { InventoryItemId = sauce.Id, Quantity = 20m, UnitCode = "ML" } } },
                    new() { NameEn = "Extra Beef", NameAr = "لحم إضافي", Price = 0.600m, MaxQuantity = 2,
                        Ingredients = new List<RecipeIngredient> { new() { InventoryItemId = beef.Id, Quantity = 150m, UnitCode = "G" } } },
                },
            };
            var without = new ModifierGroup
            {
                NameEn = "Without", NameAr = "بدون", AllowMultiple = true, DisplayOrder = 2,
                Options = new List<ModifierOption>
                {
                    new() { NameEn = "No Onion", NameAr = "بدون بصل" },
                    new() { NameEn = "No Tomato", NameAr = "بدون طماطم" },
                    new() { NameEn = "No Pickles", NameAr = "بدون مخلل" },
                },
            };
            // IsRequired with MinSelections and MaxSelections both 1 means exactly one choice, and
            // the IsDefault option marks the preset choice.
            var cooking = new ModifierGroup
            {
                NameEn = "Cooking Level", NameAr = "درجة الاستواء", IsRequired = true,
                MinSelections = 1, MaxSelections = 1, DisplayOrder = 3,
                Options = new List<ModifierOption>
                {
                    new() { NameEn = "Medium", NameAr = "متوسط", IsDefault = true },
                    new() { NameEn = "Well Done", NameAr = "مستوي جيداً" },
                },
            };
            var spice = new ModifierGroup
            {
                NameEn = "Spice", NameAr = "الحرارة", IsRequired = true, MinSelections = 1, MaxSelections = 1, DisplayOrder = 4,
                Options = new List<ModifierOption>
                {
                    new() { NameEn = "Regular", NameAr = "عادي", IsDefault = true }, new() { NameEn = "Spicy", NameAr = "حار" },
                },
            };
            // Modifier groups are inserted before the menu items that list their Ids in
            // ModifierGroupIds.
            foreach (var g in new[] { addons, without, cooking, spice }) tx.Insert(g);

            // ---------------- Menu items ----------------
            MenuItem Item(MenuCategory category, string sku, string? barcode, string en, string ar, decimal price,
                int prep, Guid[]? groups, params ItemVariant[] variants)
            {
                // An empty barcode is stored as null rather than an empty string, and a null group
                // list becomes an empty list. Descriptions simply reuse the names.
                var item = new MenuItem
                {
                    CategoryId = category.Id, Sku = sku, Barcode = string.IsNullOrEmpty(barcode) ? null : barcode,
                    NameEn = en, NameAr = ar, Price = price, PreparationMinutes = prep,
                    ModifierGroupIds = groups?.ToList() ?? new List<Guid>(),
                    Variants = variants.ToList(),
                    DescriptionEn = en, DescriptionAr = ar,
                };
                tx.Insert(item);
                return item;
            }

            // Recipe for one variant (null variant = the plain item recipe).
            void Recipe(MenuItem item, Guid? variant, params (InventoryItem item, decimal qty, string unit)[] ingredients)
            {
                // One Recipe row is written per call; passing a variant Id ties it to that
                // variant, while null gives the item-level recipe.
                tx.Insert(new GalreVik.Domain.Inventory.Recipe
                {
                    MenuItemId = item.Id, VariantId = variant,
                    Ingredients = ingredients.Select(i => new GalreVik.Domain.Inventory.RecipeIngredient
                    {
                        InventoryItemId = i.item.Id, Quantity = i.qty, UnitCode = i.unit,
                    }).ToList(),
                });
            }

            // The variants are kept in variables because their Ids are needed for the per-variant
            // recipes that follow.
            var variantRegular = new ItemVariant { NameEn = "Regular", NameAr = "عادي", Price = 1.750m, IsDefault = true };
            var variantLarge = new ItemVariant { NameEn = "Large", NameAr = "كبير", Price = 2.250m };
            var classic = Item(burgers, "BRG-01", "6281000000011", "Classic Burger", "برجر كلاسيك", 1.750m,
                10, new[] { cooking.Id, addons.Id, without.Id }, variantRegular, variantLarge);
            // The Regular and Large recipes differ only in quantities, for example 150 G against
            // 220 G of beef.
            Recipe(classic, variantRegular.Id, (bun, 1m, "PCS"), (beef, 150m, "G"), (lettuce, 20m, "G"), (tomato, 30m, "G"), (sauce, 20m, "ML"));
            Recipe(classic, variantLarge.Id, (bun, 1m, "PCS"), (beef, 220m, "G"), (lettuce, 30m, "G"), (tomato, 40m, "G"), (sauce, 30m, "ML"));

            var cheeseBurger = Item(burgers, "BRG-02", "6281000000028", "Cheese Burger", "تشيز برجر", 1.950m,
                10, new[] { cooking.Id, addons.Id, without.Id });
            Recipe(cheeseBurger, null, (bun, 1m, "PCS"), (beef, 150m, "G"), (cheese, 2m, "PCS"), (sauce, 20m, "ML"));

            var chickenBurger = Item(chickenCat, "CHK-01", "6281000000035", "Chicken Burger", "برجر دجاج", 1.650m,
                9, new[] { spice.Id, addons.Id, without.Id });
            Recipe(chickenBurger, null, (bun, 1m, "PCS"), (chicken, 150m, "G"), (cheese, 1m, "PCS"), (sauce, 20m, "ML"), (lettuce, 30m, "G"));

            var chickenStrips = Item(chickenCat, "CHK-02", null, "Chicken Strips", "ستربس دجاج", 2.100m, 12, new[] { spice.Id });
            Recipe(chickenStrips, null, (chicken, 200m, "G"));

            // Fries has two variants but only one item-level recipe, with a null variant.
            var fries = Item(sides, "SID-01", null, "French Fries", "بطاطس مقلية", 0.650m, 5, null,
                new ItemVariant { NameEn = "Regular", NameAr = "عادي", Price = 0.650m, IsDefault = true },
                new ItemVariant { NameEn = "Large", NameAr = "كبير", Price = 0.900m });
            Recipe(fries, null, (potato, 150m, "G"));

            var colaItem = Item(drinks, "DRK-01", "5449000000996", "Cola", "كولا", 0.350m, 0, null);
            Recipe(colaItem, null, (cola, 1m, "PCS"));
            var waterItem = Item(drinks, "DRK-02", "6281000000042", "Water", "ماء", 0.200m, 0, null);
            Recipe(waterItem, null, (water, 1m, "PCS"));
            var juice = Item(drinks, "DRK-03", null, "Fresh Orange Juice", "عصير برتقال طازج", 1.000m, 4, null);
            Recipe(juice, null, (orange, 400m, "G"), (cup, 1m, "PCS"));
            var shake = Item(drinks, "DRK-04", null, "Milkshake", "ميلك شيك", 1.250m, 5, null);
            Recipe(shake, null, (milk, 250m, "ML"), (cup, 1m, "PCS"));

            var cakeItem = Item(desserts, "DES-01", null, "Chocolate Cake", "كيكة الشوكولاتة", 1.300m, 2, null);
            Recipe(cakeItem, null, (cake, 1m, "PCS"));
            // Ice Cream is inserted without any Recipe call.
            Item(desserts, "DES-02", null, "Ice Cream", "آيس كريم", 0.750m, 2, null);

            // ---------------- Tables ----------------
            var areas = await tx.QueryAsync<TableArea>();
            // At least one table area must already exist; with none, First throws and the
            // exception leaves the transaction callback.
            var hall = areas.OrderBy(a => a.DisplayOrder).First();
            var terrace = new TableArea { NameEn = "Terrace", NameAr = "التراس", DisplayOrder = 2 };
            tx.Insert(terrace);
            // The twelve hall tables form a 4-column grid with 160-unit spacing. For example, i=6
            // gives X=190 and Y=190, 6 seats because 6 is a multiple of 3, and a Circle shape
            // because 6 is not a multiple of 4. i=12 gives X=510, Y=350, 6 seats and a Rectangle.
            for (var i = 1; i <= 12; i++)
                tx.Insert(new DiningTable
                {
                    Name = i.ToString(), AreaId = hall.Id, Seats = i % 3 == 0 ? 6 : 4,
                    Shape = i % 4 == 0 ? TableShape.Rectangle : TableShape.Round,
                    X = 30 + (i - 1) % 4 * 160, Y = 30 + (i - 1) / 4 * 160,
                });
            // The terrace tables form one row at Y=30, at X=30, 190, 350 and 510.
            for (var i = 1; i <= 4; i++)
                tx.Insert(new DiningTable
                {
                    Name = $"T{i}", AreaId = terrace.Id, Seats = 2, Shape = TableShape.Rectangle,
                    X = 30 + (i - 1) * 160, Y = 30,
                });

            // ---------------- Customers / drivers ----------------
            var customers = new[]
            {
                ("Demo Customer 1", "50000001", "Salmiya", "10", "Street 1"),
                ("Demo Customer 2", "50000002", "Hawalli", "3", "Street 2"),
                ("Demo Customer 3", "50000003", "Jabriya", "8", "Street 3"),
                ("Demo Customer 4", "50000004", "Kuwait City", "2", "Street 4"),
                ("Demo Customer 5", "50000005", "Farwaniya", "5", "Street 5"),
            };
            // Each customer gets exactly one address, marked as the default.
            foreach (var (name, phone, area, block, street) in customers)
                tx.Insert(new Customer
                {
                    Name = name, Phone = phone,
                    Addresses = new List<CustomerAddress>
                    {
                        new() { Label = "Home", Area = area, Block = block, Street = street, Building = "12", IsDefault = true },
                    },
                });
            tx.Insert(new Driver { Name = "Driver 1", Phone = "50000101", VehicleNumber = "00/00001" });
            tx.Insert(new Driver { Name = "Driver 2", Phone = "50000102", VehicleNumber = "00/00002" });

            // ---------------- Users ----------------
            var roles = await tx.QueryAsync<Role>();
            // Throws if no role has the requested SystemKey, so the manager, cashier, waiter and
            // kitchen system roles must already exist.
            Guid Role(string key) => roles.First(r => r.SystemKey == key).Id;
            void User(string username, string fullName, string fullNameAr, string roleKey, string pin)
            {
                // The password is derived from the PIN with a fixed prefix and suffix. Only hashes
                // of the password and the PIN go into the User row, while the plain values go into
                // the returned account list.
                var password = "Demo" + pin + "x";
                tx.Insert(new User
                {
                    Username = username, FullName = fullName, FullNameAr = fullNameAr,
                    RoleIds = new List<Guid> { Role(roleKey) },
                    PasswordHash = _hasher.Hash(password), PinHash = _hasher.Hash(pin),
                    PasswordChangedAt = tx.Now,
                });
                // Role display names are read from the stored role, in both languages, so the
                // returned list matches what the system shows.
                accounts.Add(new DemoAccount(username, password, pin, roles.First(r => r.SystemKey == roleKey).NameEn,
                    roles.First(r => r.SystemKey == roleKey).NameAr));
            }
            User("manager", "Demo Manager", "مدير تجريبي", "manager", "1357");
            User("cashier", "Demo Cashier", "كاشير تجريبي", "cashier", "2468");
            User("waiter", "Demo Waiter", "ويتر تجريبي", "waiter", "3579");
            User("kitchen", "Demo Kitchen", "مطبخ تجريبي", "kitchen", "4680");

            // ---------------- Restaurant profile ----------------
            var profile = _core.Settings.Copy<RestaurantProfile>();
            // The ??= operator fills only fields that are still null, so any address or phone
            // already entered in settings is kept.
            profile.AddressEn ??= "Salmiya, Block 10, Kuwait";
            profile.AddressAr ??= "السالمية، قطعة 10، الكويت";
            profile.Phone ??= "22220000";
            // Saved through the same transaction, so the profile change is written together with
            // the rest of the demo data.
            await _core.Settings.SaveAsync(tx, profile);

            // The audit entry is written inside the transaction too, so it is part of the same
            // unit of work as the data it records.
            await _core.Audit.WriteAsync(tx, new AuditEntry("DemoData") { Description = "demo data generated" });
        }, ct);

        // Events are published only after TransactAsync returns; if the callback throws, no change
        // notifications are sent.
        _core.Events.Publish(new MenuChanged());
        _core.Events.Publish(new TablesChanged());
        _core.Events.Publish(new StockChanged());
        // The list has one entry per created user, in the order manager, cashier, waiter, kitchen.
        return accounts;
    }
}
