/*
 * Describes one menu item to add to an order, with an optional variant, free-text notes and any
 * chosen modifier options.
 */
namespace GalreVik.Application.Orders;

public sealed class AddItemRequest
{
    public Guid  MenuItemId { get; init; }
    public Guid? VariantId  { get; init; }
    /// <summary>
    /// Defaults to one when the caller leaves it out.
    /// </summary>
    public decimal Quantity { get; init; } = 1m;
    public string? Notes    { get; init; }
    public List<ModifierSelection> Modifiers { get; init; } = new();
    // For a priced-by-caller (OpenPrice) item, the caller-entered unit price.
    public decimal? OpenPrice { get; init; }
}
