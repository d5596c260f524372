/*
 * Holds one line of a manual or transfer move, with quantity, unit and cost kept as raw text.
 * Choosing an item rebuilds the unit list offered for that line. Weight and volume units are
 * offered only within their own group, followed by the item's pack units.
 */
using System.Collections.ObjectModel;
using System.Linq;
using GalreVik.App.Infrastructure;
using GalreVik.Application.Inventory;
using GalreVik.Domain.Inventory;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>سطر حركة يدوية — الصنف ووحدته (وحدات العبوات متاحة دائمًا) وكميّته والتكلفة.</summary>
public sealed partial class MoveLineVm : ObservableObject
{
    public MoveLineVm(IReadOnlyList<InventoryItem> items) => Items = items;

    public IReadOnlyList<InventoryItem> Items { get; }
    public ObservableCollection<string> Units { get; } = new();

    [ObservableProperty] private InventoryItem? _item;
    [ObservableProperty] private string _quantity = "";
    [ObservableProperty] private string _unit = "";
    [ObservableProperty] private string _cost = "";

    /// <summary>
    /// Clearing the item empties Units but leaves Unit as it was. For example, a "ml" item with
    /// pack unit "CASE" offers L, ML and CASE, and Distinct drops a pack code that repeats a base
    /// code.
    /// </summary>
    partial void OnItemChanged(InventoryItem? value)
    {
        Units.Clear();
        if (value is null) return;
        // مجموعات التحويل الصالحة: الوزن (KG/G) والحجم (L/ML) —
        // لا يُعرَض الكيلوغرام لصنف حجمه ولا العكس؛ بقية الوحدات تُعرَض وحدها.
        var baseSet = value.UnitCode.ToUpperInvariant() switch
        {
            "KG" or "G" => new[] { "KG", "G" },
            "L" or "ML" => new[] { "L", "ML" },
            _ => new[] { value.UnitCode }
        };
        // base units, followed by the pack units the item uses.
        foreach (var u in baseSet.Concat(value.PackUnits.Select(p => p.UnitCode)).Distinct())
            Units.Add(u);
        // This runs after the list is filled, so each item change discards the earlier choice and
        // resets it to the item's own unit code.
        Unit = value.UnitCode;
    }
}
