/*
 * Defines a kitchen station (grill, bar) that receives the tickets of its items, with the printer
 * it prints on.
 */
using GalreVik.Domain.Common;

namespace GalreVik.Domain.Menu;

public sealed class KitchenStation : Entity, IActivatable, IBilingualName
{
    public string NameEn { get; set; } = "";
    public string NameAr { get; set; } = "";
    /// <summary>Null means the station works from the screen only.</summary>
    public Guid? PrinterId { get; set; }
    /// <summary>The active station with the lowest order takes items that name no station.</summary>
    public int DisplayOrder { get; set; }
    public bool IsActive { get; set; } = true;
}
