/*
 * Wraps menu items and order lines as read-only display text and flags for the point-of-sale
 * screen. Every property recomputes from the wrapped domain object and Loc.Instance on each read,
 * so nothing is cached. The caller decides whether tiles show images and which category colour
 * they fall back to.
 */
using GalreVik.App.Infrastructure;
using GalreVik.Domain.Menu;
using GalreVik.Domain.Orders;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>One menu item tile on the point-of-sale screen.</summary>
public sealed class ItemTileVm(MenuItem item, bool showImages, string? categoryColor = null)
{
    public MenuItem Item { get; } = item;
    public string Name => Loc.Instance.Name(Item.NameEn, Item.NameAr);
    public string Price
    {
        get
        {
            // More than one active variant wins over OpenPrice: active variants priced 12 and 9
            // show the "from" text with 9.
            var active = Item.Variants.Count(v => v.IsActive);
            if (active > 1) return Loc.Instance.F("Pos.From", Fmt.Money(Item.Variants.Where(v => v.IsActive).Min(v => v.Price)));
            if (Item.OpenPrice) return Loc.Instance.T("Pos.OpenPrice");
            // A default variant's price is used even if that variant is inactive; with no default,
            // the item's own price.
            return Fmt.Money(Item.Variants.FirstOrDefault(v => v.IsDefault)?.Price ?? Item.Price);
        }
    }
    public string? Image => showImages ? Item.ImageFile : null;
    /// <summary>
    /// A whitespace-only item colour counts as unset; the fallback may itself be null.
    /// </summary>
    public string? Color => string.IsNullOrWhiteSpace(Item.Color) ? categoryColor : Item.Color;
    public bool OutOfStock => Item.IsOutOfStock;
    /// <summary>
    /// Uses the same active-variant count as Price, plus any modifier groups.
    /// </summary>
    public bool HasOptions => Item.Variants.Count(v => v.IsActive) > 1 || Item.ModifierGroupIds.Count > 0 || Item.OpenPrice;
}

/// <summary>One line of the visible order, ready for the UI.</summary>
public sealed class OrderLineVm(OrderItem line)
{
    public OrderItem Line { get; } = line;
    public Guid Id => Line.Id;
    public string Name => Line.DisplayName(Loc.Instance.IsArabic);
    public string Quantity => Fmt.Qty(Line.Quantity);
    public string Amount => Fmt.Money(Line.GrossAmount);
    public bool IsVoided => Line.Status == OrderLineStatus.Voided;
    public bool IsSent => Line.IsSent;
    public string Details
    {
        get
        {
            // Only modifiers priced above zero show a total, unit price times quantity: 1.50 × 2
            // shows 3.00.
            var parts = Line.Modifiers.Select(m => "+ " + m.DisplayName(Loc.Instance.IsArabic)
                + (m.UnitPrice > 0 ? " (" + Fmt.Money(m.UnitPrice * m.Quantity) + ")" : "")).ToList();
            if (!string.IsNullOrWhiteSpace(Line.Notes)) parts.Add("✎ " + Line.Notes);
            if (Line.Discount is { Amount: > 0 } d) parts.Add(Loc.Instance.T("Pos.Discount") + " -" + Fmt.Money(d.Amount));
            if (Line.PriceOverride is not null)
                parts.Add($"{Loc.Instance.T("Pos.PriceChanged")} {Fmt.Money(Line.PriceOverride.OriginalPrice)} → {Fmt.Money(Line.UnitPrice)}");
            if (IsVoided) parts.Add(Loc.Instance.T("Pos.Voided") + ": " + Line.VoidReason);
            // Yields an empty string when no detail applies.
            return string.Join("\n", parts);
        }
    }
    public string? KitchenBadge => Line.KitchenStatus == KitchenState.NotSent ? null : Loc.Instance.Enum(Line.KitchenStatus);
    /// <summary>
    /// Any state not listed, including NotSent, maps to "Info".
    /// </summary>
    public string KitchenBadgeKind => Line.KitchenStatus switch
    {
        KitchenState.Cancelled => "Bad",
        _ => "Info",
    };
}
