/*
 * Manages menu recipes and prices them at average stock cost. Saving validates ingredients and
 * permissions, then checks the menu item, the variant, uniqueness and unit conversions inside one
 * store transaction that also writes the audit entry. CostAsync converts each ingredient quantity
 * into its inventory item's own unit through the stock engine's converter and multiplies it by the
 * item's average cost. GetFoodCostAsync reuses CostAsync for every active menu item or active
 * variant. Where no recipe exists, it falls back to the stored cost.
 */
using System.Linq.Expressions;
using GalreVik.Application.Abstractions;
using GalreVik.Application.Audit;
using GalreVik.Application.Common;
using GalreVik.Domain.Common;
using GalreVik.Domain.Inventory;
using GalreVik.Domain.Menu;

namespace GalreVik.Application.Inventory;

public sealed class RecipeService : IRecipeService {
    private readonly ServiceCore _core;
    private readonly IStockEngine _engine;

    public RecipeService(ServiceCore core, IStockEngine engine) { _core = core; _engine = engine; }

    public async Task<List<Recipe>> GetRecipesAsync(Guid menuItemId, CancellationToken ct = default) {
        // Holders of recipes.manage may read without menu.view; everyone else needs menu.view.
        if (!_core.Auth.Has("recipes.manage")) _core.Auth.Demand("menu.view");
        return await _core.Store.QueryAsync<Recipe>(r => r.MenuItemId == menuItemId, ct);
    }

    public async Task<Recipe> SaveRecipeAsync(Recipe recipe, CancellationToken ct = default) {
        _core.Auth.Demand("recipes.manage");
        // Rows with an empty inventory id are dropped first, so blank lines never trip the
        // quantity or duplicate checks.
        recipe.Ingredients = recipe.Ingredients.Where(i => i.InventoryItemId != Guid.Empty).ToList();
        if (recipe.Ingredients.Any(i => i.Quantity <= 0)) throw new BusinessException("Err.Value.Positive");
        // The same inventory item may appear only once per recipe, even under different units.
        if (recipe.Ingredients.GroupBy(i => i.InventoryItemId).Any(g => g.Count() > 1))
            throw new BusinessException("Err.Recipe.DuplicateIngredient");
        await _core.Store.TransactAsync(async tx => {
            var menuItem = await tx.GetRequiredAsync<MenuItem>(recipe.MenuItemId);
            if (recipe.VariantId is { } vid && menuItem.Variants.All(v => v.Id != vid))
                throw new NotFoundException("Variant");
            // Only one recipe may exist per menu item and variant, where a null VariantId marks
            // the base recipe. Excluding the recipe's own Id lets a re-save pass.
            if (await tx.AnyAsync<Recipe>(r => r.Id != recipe.Id && r.MenuItemId == recipe.MenuItemId
                                             && r.VariantId == recipe.VariantId))
                throw new BusinessException("Err.Recipe.Duplicate");
            var converter = await _engine.ConverterAsync(tx);
            foreach (var ing in recipe.Ingredients) {
                var item = await tx.GetAsync<InventoryItem>(ing.InventoryItemId)
                    ?? throw new NotFoundException("InventoryItem");
                // A blank unit takes the item's own unit, and that filled value is what gets
                // stored and audited.
                if (string.IsNullOrWhiteSpace(ing.UnitCode)) ing.UnitCode = item.UnitCode;
                if (!converter.CanConvert(ing.UnitCode, item.UnitCode, item))
                    throw new BusinessException("Err.Unit.NoConversion", ing.UnitCode, item.UnitCode);
            }
            // An Id not yet stored means insert. Otherwise the stored Version replaces whatever
            // the caller sent before updating.
            var existing = await tx.GetAsync<Recipe>(recipe.Id);
            if (existing == null) tx.Insert(recipe);
            else { recipe.Version = existing.Version; tx.Update(recipe); }
            await _core.Audit.WriteAsync(tx, new AuditEntry("MenuChange") {
                Description = "recipe", EntityType = nameof(Recipe), EntityId = recipe.Id,
                EntityRef = menuItem.NameEn,
                After = string.Join("; ", recipe.Ingredients.Select(i => $"{i.Quantity:0.###} {i.UnitCode}"))
            });
        }, ct);
        return recipe;
    }

    public async Task DeleteRecipeAsync(Guid recipeId, CancellationToken ct = default) {
        _core.Auth.Demand("recipes.manage");
        await _core.Store.TransactAsync(async tx => {
            var r = await tx.GetRequiredAsync<Recipe>(recipeId);
            tx.Delete(r);
            await _core.Audit.WriteAsync(tx, new AuditEntry("MenuChange") {
                Description = "recipe deleted", EntityType = nameof(Recipe), EntityId = r.Id
            });
        }, ct);
    }

    public Task<RecipeCosting> CostAsync(IEnumerable<RecipeIngredient> ingredients,
        CancellationToken ct = default) {
        return _core.Store.TransactAsync(async tx => {
            var converter = await _engine.ConverterAsync(tx);
            var lines = new List<RecipeCostLine>();
            foreach (var ing in ingredients) {
                var item = await tx.GetAsync<InventoryItem>(ing.InventoryItemId);
                // An unknown item or an impossible conversion yields a zero line instead of an
                // error, so partial lists can still be priced. If the converter turns 500 g into
                // 0.5 of a kg-stocked item costing 8, the line costs 4.
                if (item == null || !converter.TryConvert(ing.Quantity,
                        string.IsNullOrEmpty(ing.UnitCode) ? item.UnitCode : ing.UnitCode,
                        item.UnitCode, item, out var baseQty)) {
                    lines.Add(new RecipeCostLine(ing, item, 0m, 0m));
                    continue;
                }
                lines.Add(new RecipeCostLine(ing, item, baseQty, baseQty * item.AverageCost));
            }
            // Only the total is rounded, to six decimals. Line costs stay unrounded.
            return new RecipeCosting(Math.Round(lines.Sum(l => l.Cost), 6), lines);
        }, ct);
    }

    public async Task<List<FoodCostRow>> GetFoodCostAsync(CancellationToken ct = default) {
        // A financial-report holder needs nothing more. Others must manage recipes.
        if (!_core.Auth.Has("reports.financial")) _core.Auth.Demand("recipes.manage");
        var items = await _core.Store.QueryAsync<MenuItem>(i => i.IsActive, ct);
        // All recipes are loaded once and matched in memory per item.
        var recipes = await _core.Store.QueryAsync<Recipe>(null, ct);
        var rows = new List<FoodCostRow>();
        foreach (var item in items.OrderBy(i => i.NameEn)) {
            var baseRecipe = recipes.FirstOrDefault(r => r.MenuItemId == item.Id && r.VariantId == null);
            if (item.Variants.Count == 0) {
                decimal cost = baseRecipe != null ? (await CostAsync(baseRecipe.Ingredients, ct)).Cost : item.Cost;
                rows.Add(new FoodCostRow(item, null, item.Price, _core.Round(cost), baseRecipe != null));
            } else foreach (var v in item.Variants.Where(v => v.IsActive)) {
                // A variant uses its own recipe, then the base recipe, then its stored Cost.
                // Inactive variants get no row.
                var recipe = recipes.FirstOrDefault(r => r.MenuItemId == item.Id && r.VariantId == v.Id) ?? baseRecipe;
                decimal cost = recipe != null ? (await CostAsync(recipe.Ingredients, ct)).Cost : v.Cost;
                rows.Add(new FoodCostRow(item, v, v.Price, _core.Round(cost), recipe != null));
            }
        }
        return rows;
    }
}
