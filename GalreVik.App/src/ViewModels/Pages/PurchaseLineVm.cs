/*
 * Edits one purchase-document row. The constructor seeds the fields from an existing PurchaseLine,
 * or leaves them blank. Choosing an item rebuilds the Units list and fills in default unit and
 * cost. Every edit to the item, quantity or cost raises Changed so the owner can recompute totals.
 * ToLine turns the row back into a domain line.
 */
using System.Collections.ObjectModel;
using GalreVik.App.Infrastructure;
using GalreVik.Application.Purchasing;
using GalreVik.Domain.Common;
using GalreVik.Domain.Inventory;
using GalreVik.Domain.Purchasing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>A row in a purchase document — item, package UNIT (KG/G/L/ML…), quantity, cost.</summary>
public sealed partial class PurchaseLineVm : ObservableObject
{
    [ObservableProperty] private InventoryItem? _item;
    [ObservableProperty] private string _quantity;
    [ObservableProperty] private string _unit;
    [ObservableProperty] private string _unitCost;
    [ObservableProperty] private DateTime? _expiry;
    [ObservableProperty] private string _batch;

    public PurchaseLineVm(IReadOnlyList<InventoryItem> items, PurchaseLine? line = null)
    {
        Items = items;
        Id = line?.Id ?? Guid.NewGuid();
        // With no line there is no ItemId to match, so the row starts with no item.
        _item = items.FirstOrDefault(i => i.Id == line?.ItemId);
        // Fields are assigned directly instead of through properties, so OnItemChanged does not
        // run here: the stored unit and cost are kept and Changed is not raised during
        // construction.
        RefreshUnits();
        _unit = line?.UnitCode ?? _item?.UnitCode ?? "";
        // Shows the outstanding quantity only when part has been received. For example, quantity
        // 10 with 4 received shows 6. With 0 received, or 10 received, it shows the full 10.
        _quantity = line is null ? "" : Fmt.Number(line.Quantity - line.ReceivedQuantity > 0 && line.ReceivedQuantity > 0 ? line.Quantity - line.ReceivedQuantity : line.Quantity);
        _unitCost = line is null ? "" : Fmt.Number(line.UnitCost);
        _expiry = line?.ExpiryDate?.ToDateTime(TimeOnly.MinValue);
        _batch = line?.BatchNo ?? "";
    }

    public Guid Id { get; }
    public IReadOnlyList<InventoryItem> Items { get; }

    /// <summary>The package units the chosen item can be bought in (its conversions + base).</summary>
    public ObservableCollection<string> Units { get; } = new();

    /// <summary>
    /// Empty unless both texts parse. For example, quantity 3 and cost 2.5 give Fmt.Money(7.5).
    /// </summary>
    public string Total => Fmt.TryParseDecimal(Quantity, out var q) && Fmt.TryParseDecimal(UnitCost, out var c)
        ? Fmt.Money(q * c)
        : "";

    /// <summary>The item card decides whether this line needs an expiry date / batch.</summary>
    public bool TrackExpiry => Item?.TrackExpiry == true;

    /// <summary>Fires whenever the operator edits the line, so the totals stay live.</summary>
    public event Action? Changed;

    partial void OnItemChanged(InventoryItem? value)
    {
        RefreshUnits();
        if (value is not null)
        {
            // Defaults to the first pack unit, otherwise the item's base unit. Cost is filled from
            // the last purchase only when blank and that cost is positive, so a typed cost
            // survives an item change.
            Unit = value.PackUnits.FirstOrDefault()?.UnitCode ?? value.UnitCode;
            if (string.IsNullOrWhiteSpace(UnitCost) && value.LastPurchaseCost > 0)
                UnitCost = Fmt.Number(value.LastPurchaseCost);
        }
        // TrackExpiry is computed from Item, so it must be announced by hand.
        OnPropertyChanged(nameof(TrackExpiry));
        Changed?.Invoke();
    }

    /// <summary>
    /// Total is computed from Quantity and UnitCost, so each of them announces it.
    /// </summary>
    partial void OnQuantityChanged(string value) { OnPropertyChanged(nameof(Total)); Changed?.Invoke(); }
    partial void OnUnitCostChanged(string value) { OnPropertyChanged(nameof(Total)); Changed?.Invoke(); }

    /// <summary>Re-list the buyable units of the chosen item — base unit plus its pack units.</summary>
    private void RefreshUnits()
    {
        Units.Clear();
        if (Item is null) return;

        // Weighing-style units come in the metric pair (KG↔G, L↔ML).
        string[] family = Item.UnitCode.ToUpperInvariant() switch
        {
            "KG" or "G" => ["KG", "G"],
            "L" or "ML" => ["L", "ML"],
            _ => [Item.UnitCode],
        };
        // The base family comes first, then pack units. Distinct keeps the first occurrence, so
        // base G with packs KG and BOX lists KG, G, BOX.
        foreach (var unit in family.Concat(Item.PackUnits.Select(p => p.UnitCode)).Distinct())
            Units.Add(unit);
    }

    /// <summary>Builds the domain line, or null when the editor row is empty.</summary>
    public PurchaseLine? ToLine()
    {
        // A row with no item yields no line. In the line built below, unparseable quantity or cost
        // becomes 0, and a blank batch becomes null.
        if (Item is null) return null;
        return new PurchaseLine
        {
            Id         = Id,
            ItemId     = Item.Id,
            ItemName   = Item.NameEn,
            Quantity   = Fmt.TryParseDecimal(Quantity, out var q) ? q : 0,
            UnitCode   = Unit,
            UnitCost   = Fmt.TryParseDecimal(UnitCost, out var c) ? c : 0,
            ExpiryDate = Expiry is { } d ? DateOnly.FromDateTime(d) : null,
            BatchNo    = string.IsNullOrWhiteSpace(Batch) ? null : Batch.Trim(),
        };
    }
}
