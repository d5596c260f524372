/*
 * Unit dimensions, inventory item kinds, stock movement kinds and waste origins. Waste can come
 * from either an inventory item or a menu item.
 */
namespace GalreVik.Domain.Inventory;

public enum UnitDimension { Mass, Volume, Count }

public enum InventoryItemType { Ingredient, Packaging, FinishedProduct, Miscellaneous }

public enum StockMovementType
{
    OpeningBalance, Purchase, Sale, RecipeConsumption, Waste, Adjustment,
    TransferIn, TransferOut, Return, SupplierReturn, ManualEntry
}

public enum WasteSource { InventoryItem, MenuItem }
