/*
 * Menu snapshot for building a ticket, whose modifier-group lookup resolves an item's group ids
 * against the shared dictionary.
 */
using GalreVik.Domain.Menu;

namespace GalreVik.Application.Menu;

/// <summary>
/// Snapshot de la carta que usa el caisser al construir el ticket (alta rápida,
/// botonera por categoría). Trae categorías, ítems y grupos de opciones.
/// </summary>
public sealed class PosMenu
{
    public List<MenuCategory> Categories { get; init; } = new();
    public List<MenuItem> Items { get; init; } = new();
    /// <summary>
    /// Keyed by group id, which items reference through ModifierGroupIds.
    /// </summary>
    public Dictionary<Guid, ModifierGroup> ModifierGroups { get; init; } = new();
    public Dictionary<Guid, KitchenStation> Stations { get; init; } = new();

    /// <summary>
    /// Yields groups lazily in the item's id order; unknown ids give null and are dropped by the
    /// pattern, inactive groups too, and duplicate ids repeat.
    /// </summary>
    public IEnumerable<ModifierGroup> GroupsFor(MenuItem item)
        => item.ModifierGroupIds
               .Select(id => ModifierGroups.GetValueOrDefault(id))
               .Where(g => g is { IsActive: true });
}
