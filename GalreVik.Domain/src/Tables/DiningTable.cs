/*
 * Defines a dining area and a table placed in it: the table's name, seats, shape, status,
 * position and size on the floor plan, reservation, notes and default waiter.
 */
using GalreVik.Domain.Common;

namespace GalreVik.Domain.Tables;

public sealed class TableArea : Entity, IActivatable, IBilingualName
{
    public string NameEn { get; set; } = "";
    public string NameAr { get; set; } = "";
    public int DisplayOrder { get; set; }
    public bool IsActive { get; set; } = true;
}

public sealed class DiningTable : Entity, IActivatable
{
    public Guid AreaId { get; set; }
    public string Name { get; set; } = "";
    public int Seats { get; set; } = 4;
    public TableShape Shape { get; set; }
    public TableStatus Status { get; set; }
    /// <summary>Position and size on the floor plan.</summary>
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; } = 120;
    public double Height { get; set; } = 120;
    public string? Notes { get; set; }
    /// <summary>Set while the table is Reserved, otherwise null.</summary>
    public string? ReservedFor { get; set; }
    public DateTime? ReservedAt { get; set; }
    public DateTime? StatusChangedAt { get; set; }
    /// <summary>The waiter new orders at this table get.</summary>
    public Guid? WaiterId { get; set; }
    public string? WaiterName { get; set; }
    public bool IsActive { get; set; } = true;
}
