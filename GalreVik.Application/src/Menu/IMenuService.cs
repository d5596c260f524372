/*
 * Declares what the POS menu grid and menu administration use. One PosMenu read feeds selling, and
 * the top-seller and code lookups help the cashier find items. Paired Get/Save methods manage
 * categories, items, modifier groups and kitchen stations. An item has two separate availability
 * switches: its active flag, saved through SaveItemAsync, and the out-of-stock toggle.
 */
using GalreVik.Domain.Menu;

namespace GalreVik.Application.Menu;

/// <summary>Menu reads for the POS and admin management.</summary>
public interface IMenuService
{
    /// <summary>Active categories + items + variants + modifier groups/options for the POS grid.</summary>
    Task<PosMenu> GetPosMenuAsync(CancellationToken ct = default);

    /// <summary>Ids of the most-sold items over the last <paramref name="days"/> days (not voided),
    /// best first — for the POS "Top Selling" grid.</summary>
    Task<List<Guid>> GetTopSellingItemIdsAsync(int count = 8, int days = 30, CancellationToken ct = default);

    /// <summary>Code-search hit: the exact code of an item (PLU) or a variant.</summary>
    Task<(MenuItem Item, ItemVariant? Variant)?> FindByCodeAsync(string code, CancellationToken ct = default);

    /// <summary>
    /// Each Get/Save pair returns the whole list and the saved entity. Items, modifier groups and
    /// stations below follow the same pattern.
    /// </summary>
    Task<List<MenuCategory>> GetCategoriesAsync(CancellationToken ct = default);
    Task<MenuCategory> SaveCategoryAsync(MenuCategory category, CancellationToken ct = default);

    /// <summary>
    /// Takes no filter argument. The active-only view for selling comes from GetPosMenuAsync.
    /// </summary>
    Task<List<MenuItem>> GetItemsAsync(CancellationToken ct = default);

    /// <summary>Saves the product with its variants and modifier links. Inactive items stay selectable on
    /// already-recorded orders, so this never fights transaction history (staff-session addendum §1.5).</summary>
    Task<MenuItem> SaveItemAsync(MenuItem item, CancellationToken ct = default);

    /// <summary>Cashier/manager "out of stock" toggle — the real unavailable rule, distinct from inactive (menu item addendum).</summary>
    Task SetOutOfStockAsync(Guid itemId, bool outOfStock, CancellationToken ct = default);

    /// <summary>Copies a source image file into the catalog image store (sha256 stem, collision-safe)
    /// and returns the stored path — or the original path if the source file is missing/invalid.</summary>
    Task<string> ImportImageAsync(string sourceFile, CancellationToken ct = default);

    Task<List<ModifierGroup>> GetModifierGroupsAsync(CancellationToken ct = default);
    Task<ModifierGroup> SaveModifierGroupAsync(ModifierGroup group, CancellationToken ct = default);

    /// <summary>
    /// Kitchen stations are kept with the menu. Their ids are what IKitchenService.GetTicketsAsync
    /// filters by.
    /// </summary>
    Task<List<KitchenStation>> GetStationsAsync(CancellationToken ct = default);
    Task<KitchenStation> SaveStationAsync(KitchenStation station, CancellationToken ct = default);
}
