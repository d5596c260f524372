/*
 * Defines a menu category with its tile colour, order, fallback kitchen station and printer, and
 * the palette that gives categories without a colour their tile colour.
 */
using GalreVik.Domain.Common;

namespace GalreVik.Domain.Menu;

public sealed class MenuCategory : Entity, IActivatable, IBilingualName
{
    public string NameEn { get; set; } = "";
    public string NameAr { get; set; } = "";
    /// <summary>A #RRGGBB colour; null or blank when none was chosen.</summary>
    public string? Color { get; set; }
    public int DisplayOrder { get; set; }
    /// <summary>The station for items of the category that name none themselves.</summary>
    public Guid? KitchenStationId { get; set; }
    /// <summary>The printer for items of the category that name none themselves.</summary>
    public Guid? PrinterId { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>The #RRGGBB colours given to category tiles in turn.</summary>
public static class CategoryPalette
{
    private static readonly string[] Colors =
    [
        "#E4572E", "#2E86AB", "#F3A712", "#29335C", "#6BA368",
        "#B0569C", "#D1495B", "#00798C", "#8D6A9F", "#EDAE49",
    ];

    /// <summary>The colour for the category at <paramref name="position"/>, wrapping round the palette.</summary>
    public static string ForPosition(int position) => Colors[position % Colors.Length];

    /// <summary>
    /// The first palette colour not in <paramref name="used"/> (compared without case), or the colour
    /// for position <paramref name="count"/> when every colour is taken.
    /// </summary>
    public static string Next(IEnumerable<string?> used, int count)
    {
        var taken = new HashSet<string?>(used, StringComparer.OrdinalIgnoreCase);
        return Colors.FirstOrDefault(c => !taken.Contains(c)) ?? ForPosition(count);
    }
}
