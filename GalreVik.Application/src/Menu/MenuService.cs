/*
 * Serves and edits the point-of-sale menu catalog. Till reads go through GetPosMenuAsync, which
 * builds one snapshot of the sellable menu and keeps it until an edit or a MenuChanged event
 * clears it. FindByCodeAsync searches that snapshot. Each save method checks "menu.manage", then
 * cleans and validates the entity in memory. Inside one store transaction it then checks
 * references and duplicates and writes through SaveAsync with an audit entry, and Invalidate runs
 * only after the transaction returns. The back-office list methods read the store directly, gated
 * by DemandView.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Application.Audit;
using GalreVik.Application.Common;
using GalreVik.Domain.Common;
using GalreVik.Domain.Menu;
namespace GalreVik.Application.Menu;

/// <summary>The menu catalog — the POS menu is open to read; editing needs "menu.manage".</summary>
public sealed class MenuService : IMenuService
{
    /// <summary>
    /// Supplies the business date, the store, authorisation, audit writing and the event bus that
    /// every method here relies on.
    /// </summary>
    private readonly ServiceCore core;
    private readonly IAppPaths paths;
    /// <summary>
    /// Snapshot shared by every till read; null means the next GetPosMenuAsync call must rebuild
    /// it, and both Invalidate and the MenuChanged subscription set it back to null.
    /// </summary>
    private PosMenu? _cache;
    /// <summary>
    /// Lets only one caller build the snapshot at a time; callers waiting behind it reuse what the
    /// first one built.
    /// </summary>
    private readonly SemaphoreSlim _cacheGate = new(1, 1);
    /// <summary>Bumped on every clear, so a build that started before a clear is not kept.</summary>
    private int _generation;

    /// <summary>Item ids ranked by units sold over the window (cashier quick-access).</summary>
    public async Task<List<Guid>> GetTopSellingItemIdsAsync(
        int count = 8, int days = 30, CancellationToken ct = default)
    {
        // The window counts back from the business date, not the clock, and the comparison below
        // is inclusive, so days = 30 keeps 31 business dates.
        var since = core.BusinessDate().AddDays(-days);
        var paid = await core.Store.QueryAsync<GalreVik.Domain.Orders.Order>(
            o => o.BusinessDate >= since && o.PaymentState == GalreVik.Domain.Orders.PaymentState.Paid, ct);
        // Quantities of active lines on paid orders are summed per menu item. For example, A sold
        // 2 + 3 = 5 and B sold 4, so A ranks first; with count = 1 only A is returned.
        return [.. paid.SelectMany(o => o.ActiveItems)
            .GroupBy(i => i.MenuItemId)
            .OrderByDescending(g => g.Sum(i => i.Quantity))
            .Take(count)
            .Select(g => g.Key)];
    }

    public async Task<PosMenu> GetPosMenuAsync(CancellationToken ct = default)
    {
        // Fast path with no waiting once a snapshot exists.
        if (_cache is not null) return _cache;
        await _cacheGate.WaitAsync(ct);
        try
        {
            // Checked again because another caller may have finished building while this one
            // waited at the gate.
            if (_cache is not null) return _cache;
            var gen = Volatile.Read(ref _generation);
            var categories = await core.Store.QueryAsync<MenuCategory>(c => c.IsActive, ct);
            var items = await core.Store.QueryAsync<MenuItem>(i => i.IsActive, ct);
            var groups = await core.Store.QueryAsync<ModifierGroup>(g => g.IsActive, ct);
            // Stations are loaded whether or not they are active, so every item's station can
            // still be looked up.
            var stations = await core.Store.QueryAsync<KitchenStation>(null, ct);
            // An active item whose category is inactive is left out of the till menu.
            var activeCategoryIds = categories.Select(c => c.Id).ToHashSet();
            var menu = new PosMenu
            {
                Categories = [.. categories.OrderBy(c => c.DisplayOrder).ThenBy(c => c.NameEn)],
                Items = [.. items.Where(i => activeCategoryIds.Contains(i.CategoryId))
                               .OrderBy(i => i.DisplayOrder).ThenBy(i => i.NameEn)],
                ModifierGroups = groups.ToDictionary(g => g.Id),
                Stations = stations.ToDictionary(s => s.Id)
            };
            _cache = menu;
            if (gen != Volatile.Read(ref _generation)) Interlocked.CompareExchange(ref _cache, null, menu);
            return menu;
        }
        finally { _cacheGate.Release(); }
    }


    /// <summary>
    /// Returns null for a blank code or when nothing matches; a hit on an item's own code returns a
    /// null variant.
    /// </summary>
    public async Task<(MenuItem Item, ItemVariant? Variant)?> FindByCodeAsync(
        string code, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        var c = code.Trim();
        var menu = await GetPosMenuAsync(ct);
        // Items are scanned in menu display order and the first match wins. Within an item, its
        // active variants' barcodes and SKUs are tried before the item's own codes. A code held
        // only by an inactive variant falls through to the item's codes.
        foreach (var item in menu.Items)
        {
            var variant = item.Variants.FirstOrDefault(v =>
                v.IsActive && (Eq(v.Barcode, c) || Eq(v.Sku, c)));
            if (variant is not null) return (item, variant);
            if (Eq(item.Barcode, c) || Eq(item.Sku, c)) return (item, null);
        }
        return null;
    }

    /// <summary>
    /// The caller trims b already, and this method trims the stored value and ignores case, so "
    /// ab12" matches "AB12"; a blank stored code never matches.
    /// </summary>
    private static bool Eq(string? a, string b) =>
        !string.IsNullOrWhiteSpace(a) && string.Equals(a.Trim(), b, StringComparison.OrdinalIgnoreCase);

    public async Task<List<MenuCategory>> GetCategoriesAsync(CancellationToken ct = default)
    {
        DemandView();
        return [.. (await core.Store.QueryAsync<MenuCategory>(null, ct)).OrderBy(c => c.DisplayOrder).ThenBy(c => c.NameEn)];
    }

    public async Task<MenuCategory> SaveCategoryAsync(MenuCategory category, CancellationToken ct = default)
    {
        core.Auth.Demand("menu.manage");
        RequireName(category);
        var saved = await core.Store.TransactAsync(async tx =>
        {
            // The category being saved is excluded, so saving it again under its own name does not
            // count as a duplicate.
            var existing = await tx.QueryAsync<MenuCategory>(c => c.Id != category.Id);
            if (existing.Any(c => SameName(c, category)))
                throw new BusinessException("Err.Menu.DuplicateCategory");
            // A category given no colour is assigned the first palette colour no
            // sibling already uses, so the POS and the main screen agree at once.
            if (string.IsNullOrWhiteSpace(category.Color))
                category.Color = CategoryPalette.Next(
                    existing.Select(c => c.Color), existing.Count);
            // Colour assignment and the duplicate check run in the same transaction as the write.
            await SaveAsync(tx, category, "Category");
            return category;
        }, ct);
        // Runs only after the transaction has returned; if validation throws, the cache is left as
        // it was.
        Invalidate();
        return saved;
    }

    public async Task<List<MenuItem>> GetItemsAsync(CancellationToken ct = default)
    {
        DemandView();
        return [.. (await core.Store.QueryAsync<MenuItem>(null, ct)).OrderBy(i => i.DisplayOrder).ThenBy(i => i.NameEn)];
    }

    public async Task<MenuItem> SaveItemAsync(MenuItem item, CancellationToken ct = default)
    {
        core.Auth.Demand("menu.manage");
        RequireName(item);
        if (item.Price < 0 || item.Cost < 0) throw new BusinessException("Err.Value.Negative");
        if (item.PreparationMinutes < 0) throw new BusinessException("Err.Value.Negative");
        // A rate from 0 to 100 inclusive passes.
        if (item.TaxRate is < 0 or > 100) throw new BusinessException("Err.Tax.Rate");

        // A variant row left wholly blank is dropped.
        item.Variants = [.. item.Variants
            .Where(v => !string.IsNullOrWhiteSpace(v.NameEn) || !string.IsNullOrWhiteSpace(v.NameAr))];
        if (item.Variants.Any(v => v.Price < 0 || v.Cost < 0)) throw new BusinessException("Err.Value.Negative");
        // If there are zero or several defaults, all are cleared and the first active variant
        // becomes the default, or the first variant when none is active. For example, variants
        // [inactive, active, active] with no default make the second one the default.
        if (item.Variants.Count > 0 && item.Variants.Count(v => v.IsDefault) != 1)
        {
            foreach (var v in item.Variants) v.IsDefault = false;
            (item.Variants.FirstOrDefault(v => v.IsActive) ?? item.Variants[0]).IsDefault = true;
        }

        // Blank codes become null, so they are skipped by the duplicate checks and never match a
        // scan.
        item.Sku = Clean(item.Sku);
        item.Barcode = Clean(item.Barcode);
        foreach (var v in item.Variants) { v.Sku = Clean(v.Sku); v.Barcode = Clean(v.Barcode); }

        var saved = await core.Store.TransactAsync(async tx =>
        {
            // The category only has to exist; an inactive one is accepted.
            if (await tx.GetAsync<MenuCategory>(item.CategoryId) is null)
                throw new BusinessException("Err.Menu.CategoryRequired");
            foreach (var gid in item.ModifierGroupIds)
                if (await tx.GetAsync<ModifierGroup>(gid) is null) throw new NotFoundException(nameof(ModifierGroup));

            // Codes must be unique across the WHOLE menu: a barcode scan or an
            // online-delivery SKU has to resolve to exactly one sellable thing.
            var ownCodes = (new[] { item.Sku, item.Barcode }.Concat(
                item.Variants.SelectMany(v => new[] { v.Sku, v.Barcode })))
                .Where(c => c is not null).Select(c => c!.ToUpperInvariant()).ToList();
            // Codes are upper-cased before comparing, so an item SKU "ab1" and a variant barcode
            // "AB1" collide, and the error names the first repeated code.
            if (ownCodes.Count != ownCodes.Distinct().Count())
                throw new BusinessException("Err.Menu.DuplicateCode", ownCodes.GroupBy(c => c).First(g => g.Count() > 1).Key);
            // Every other item is checked, including inactive items and inactive variants, so a
            // code cannot be reused while any stored row still holds it.
            var others = await tx.QueryAsync<MenuItem>(i => i.Id != item.Id);
            foreach (var o in others)
            {
                var clash = (new[] { o.Sku, o.Barcode }.Concat(
                    o.Variants.SelectMany(v => new[] { v.Sku, v.Barcode })))
                    .Where(c => c is not null).Select(c => c!.ToUpperInvariant())
                    .FirstOrDefault(ownCodes.Contains);
                if (clash is not null) throw new BusinessException("Err.Menu.DuplicateCode", clash);
            }

            // Read before SaveAsync so it holds the stored price. A new item has no stored row, so
            // only the creation entry from SaveAsync is written.
            var before = await tx.GetAsync<MenuItem>(item.Id);
            if (before is not null && before.Price != item.Price)
                await core.Audit.WriteAsync(tx, new AuditEntry("MenuChange")
                {
                    Description = "price", EntityType = nameof(MenuItem), EntityId = item.Id,
                    EntityRef = item.NameEn, Before = before.Price.ToString(), After = item.Price.ToString()
                });
            await SaveAsync(tx, item, "Item");
            return item;
        }, ct);
        Invalidate();
        return saved;
    }

    public async Task SetOutOfStockAsync(Guid itemId, bool outOfStock, CancellationToken ct = default)
    {
        core.Auth.Demand("menu.manage");
        await core.Store.TransactAsync(async tx =>
        {
            var item = await tx.GetRequiredAsync<MenuItem>(itemId);
            // An unchanged value returns before any write.
            if (item.IsOutOfStock == outOfStock) return;   // flipping to the same value writes no audit noise
            item.IsOutOfStock = outOfStock;
            tx.Update(item);
            await core.Audit.WriteAsync(tx, new AuditEntry("MenuChange")
            {
                Description = "out of stock", EntityType = nameof(MenuItem), EntityId = item.Id,
                EntityRef = item.NameEn, Before = (!outOfStock).ToString(), After = outOfStock.ToString()
            });
        }, ct);
        Invalidate();
    }

    public async Task<string> ImportImageAsync(string sourceFile, CancellationToken ct = default)
    {
        core.Auth.Demand("menu.manage");
        // The type is judged by the file extension alone, case-insensitively, so ".JPG" passes and
        // is stored as ".jpg".
        var ext = Path.GetExtension(sourceFile).ToLowerInvariant();
        if (ext is not (".png" or ".jpg" or ".jpeg" or ".bmp")) throw new BusinessException("Err.Image.Type");
        var info = new FileInfo(sourceFile);
        if (!info.Exists) throw new BusinessException("Err.File.NotFound");
        // The limit is 5 × 1024 × 1024 = 5,242,880 bytes.
        if (info.Length > 5 * 1024 * 1024) throw new BusinessException("Err.Image.TooLarge");
        Directory.CreateDirectory(paths.ImagesDirectory);
        // A new GUID in "N" format (32 hex digits) gives every import its own file name, so an
        // import never overwrites an earlier picture.
        var name = $"{Guid.NewGuid():N}{ext}";
        await using var src = File.OpenRead(sourceFile);
        await using var dst = File.Create(Path.Combine(paths.ImagesDirectory, name));
        await src.CopyToAsync(dst, ct);
        // Only the file name is returned; it is relative to the images directory.
        return name;
    }

    public async Task<List<ModifierGroup>> GetModifierGroupsAsync(CancellationToken ct = default)
    {
        DemandView();
        return [.. (await core.Store.QueryAsync<ModifierGroup>(null, ct)).OrderBy(g => g.DisplayOrder).ThenBy(g => g.NameEn)];
    }

    public async Task<ModifierGroup> SaveModifierGroupAsync(ModifierGroup group, CancellationToken ct = default)
    {
        core.Auth.Demand("menu.manage");
        RequireName(group);
        // Blank option rows are dropped before the empty-group check, so a group made only of
        // blank rows is rejected.
        group.Options = [.. group.Options.Where(o => !string.IsNullOrWhiteSpace(o.NameEn) || !string.IsNullOrWhiteSpace(o.NameAr))];
        // A group with nothing in it can never be ticked, so it can never be
        // satisfied — a required one would deadlock that item at the POS. Reject
        // it here, where the cashier has come from, not at the sale.
        if (group.Options.Count == 0) throw new BusinessException("Err.Modifier.NoOptions");
        if (group.Options.Any(o => o.Price < 0)) throw new BusinessException("Err.Value.Negative");
        if (group.MinSelections < 0 || group.MaxSelections < 0) throw new BusinessException("Err.Value.Negative");
        // These three steps run in order before the range check: single-choice forces a maximum of
        // 1, required lifts a minimum of 0 to 1, and optional forces the minimum to 0. A maximum
        // of 0 is skipped by the comparison below, so a required multi-choice group with Min 3 and
        // Max 2 fails, but with Max 0 it passes.
        if (!group.AllowMultiple) group.MaxSelections = 1;
        if (group.IsRequired && group.MinSelections == 0) group.MinSelections = 1;
        if (!group.IsRequired) group.MinSelections = 0;
        if (group.MaxSelections > 0 && group.MinSelections > group.MaxSelections)
            throw new BusinessException("Err.Modifier.MinMax");
        // The group can only be satisfied by options that are actually offered.
        // Catching it here stops a required group that no cashier can ever
        // complete — which would simply lock that item out of sale.
        if (group.MinSelections > group.Options.Count(o => o.IsActive))
            throw new BusinessException("Err.Modifier.MinMax");
        // An option's own per-unit limit is meaningless when pieces aren't
        // distinguishable, so it is always single there.
        foreach (var o in group.Options)
            o.MaxQuantity = group.AllowQuantity ? Math.Max(1, o.MaxQuantity) : 1;
        // A single-choice group defaults to AT MOST ONE default option. More than
        // one would have the cashier's first choice silently overridden by the
        // last default in the list. A group can also legitimately have none.
        if (!group.AllowMultiple)
        {
            var defaults = group.Options.Where(o => o.IsDefault).ToList();
            if (defaults.Count > 1)
            {
                // The earliest default in list order is kept.
                var keep = defaults.First();
                foreach (var o in group.Options) o.IsDefault = o == keep;
            }
        }
        // An ingredient with no consumption would tell the kitchen "make it"
        // while the shift report shows the stock unchanged. Reject it on the
        // form rather than discover the lie later.
        foreach (var o in group.Options)
            if (o.Ingredients.Any(i => i.Quantity <= 0)) throw new BusinessException("Err.Value.Positive");
        // The transaction only writes and audits the group; option and range checks have already
        // run above.
        var saved = await core.Store.TransactAsync(async tx =>
        {
            await SaveAsync(tx, group, "ModifierGroup");
            return group;
        }, ct);
        Invalidate();
        return saved;
    }

    public async Task<List<KitchenStation>> GetStationsAsync(CancellationToken ct = default)
        => [.. (await core.Store.QueryAsync<KitchenStation>(null, ct)).OrderBy(s => s.DisplayOrder).ThenBy(s => s.NameEn)];

    public async Task<KitchenStation> SaveStationAsync(KitchenStation station, CancellationToken ct = default)
    {
        core.Auth.Demand("menu.manage");
        RequireName(station);
        var saved = await core.Store.TransactAsync(async tx =>
        {
            // A null PrinterId is accepted; a given id must name a stored printer.
            if (station.PrinterId is { } pid && await tx.GetAsync<GalreVik.Domain.Devices.PrinterDevice>(pid) is null)
                throw new NotFoundException("Printer");
            await SaveAsync(tx, station, "Station");
            return station;
        }, ct);
        Invalidate();
        return saved;
    }

    /// <summary>
    /// A waiter, cashier or supervisor may browse the menu without "menu.manage".
    /// </summary>
    private void DemandView()
    {
        // Any one of the three permissions admits the caller. With none, Demand("menu.view") is
        // called so that the refusal is reported against "menu.view".
        if (!core.Auth.Has("menu.view") && !core.Auth.Has("menu.manage") && !core.Auth.Has("recipes.manage"))
            core.Auth.Demand("menu.view");
    }

    private static void RequireName(IBilingualName item)
    {
        // Either name alone is enough.
        if (string.IsNullOrWhiteSpace(item.NameEn) && string.IsNullOrWhiteSpace(item.NameAr))
            throw new BusinessException("Err.Required", "Name");
    }

    /// <summary>Two categories are the same if EITHER bilingual name matches (case/space-insensitive).</summary>
    private static bool SameName(IBilingualName a, IBilingualName b) =>
        (!string.IsNullOrWhiteSpace(a.NameEn) && string.Equals(a.NameEn.Trim(), b.NameEn?.Trim(), StringComparison.OrdinalIgnoreCase)) ||
        (!string.IsNullOrWhiteSpace(a.NameAr) && a.NameAr.Trim() == b.NameAr?.Trim());

    /// <summary>
    /// Trims surrounding spaces and turns a blank code into null.
    /// </summary>
    private static string? Clean(string? code) => string.IsNullOrWhiteSpace(code) ? null : code.Trim();

    private async Task SaveAsync<T>(IDataTransaction tx, T entity, string kind) where T : Entity, IBilingualName
    {
        // Insert or update is decided by whether a row with this Id is already stored. On update,
        // the entity keeps the Version the caller loaded, so the store's concurrency check sees it.
        var existing = await tx.GetAsync<T>(entity.Id);
        if (existing is null) tx.Insert(entity);
        else { tx.Update(entity); }
        // The audit reference falls back to the Arabic name when the English name is empty.
        await core.Audit.WriteAsync(tx, new AuditEntry("MenuChange")
        {
            Description = (existing is null ? "created " : "updated ") + kind,
            EntityType = typeof(T).Name, EntityId = entity.Id,
            EntityRef = entity.NameEn.Length > 0 ? entity.NameEn : entity.NameAr
        });
    }

    private void Invalidate()
    {
        // Clears this instance's snapshot directly; the published event clears it through the
        // subscription too.
        Interlocked.Increment(ref _generation);
        _cache = null;
        core.Events.Publish(new MenuChanged());
    }

    public MenuService(ServiceCore core, IAppPaths paths)
    {
        this.core = core;
        this.paths = paths;
        // Any MenuChanged publication, including this instance's own, empties the snapshot, so the
        // next till read rebuilds it from the store.
        core.Events.Subscribe<MenuChanged>(_ => { Interlocked.Increment(ref _generation); _cache = null; });
    }
}
