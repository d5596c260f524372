/*
 * Declares recipe upkeep and costing for menu items. Recipes are listed per menu item id, saved
 * whole and deleted by id. CostAsync and GetFoodCostAsync only read costs.
 */
using GalreVik.Domain.Inventory;

namespace GalreVik.Application.Inventory;

/// <summary>Recipe management and costing (Inventory Manage Recipes / Food Cost).</summary>
public interface IRecipeService
{
    /// <summary>
    /// Returns a list because one menu item id can have several recipes.
    /// </summary>
    Task<List<Recipe>> GetRecipesAsync(Guid menuItemId, CancellationToken ct = default);
    Task<Recipe> SaveRecipeAsync(Recipe recipe, CancellationToken ct = default);
    Task DeleteRecipeAsync(Guid recipeId, CancellationToken ct = default);

    /// <summary>Costs the ingredient lines of a recipe you are typing — before it is saved — against the
    /// current item costs, so the screen can show food cost live.</summary>
    Task<RecipeCosting> CostAsync(IEnumerable<RecipeIngredient> ingredients, CancellationToken ct = default);

    /// <summary>Food cost for every item that has a recipe.</summary>
    Task<List<FoodCostRow>> GetFoodCostAsync(CancellationToken ct = default);
}
