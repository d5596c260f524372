/*
 * Defines a kitchen ticket: the lines of one send of an order to one station, with copies of the
 * order's number, type, table, waiter, customer, priority and notes, the ticket's progress and the
 * time of each step, and its print state. Also defines the ticket line.
 */
using GalreVik.Domain.Common;
using GalreVik.Domain.Orders;

namespace GalreVik.Domain.Kitchen;

/// <summary>A new ticket starts as <see cref="KitchenState.New"/>, the first state of the ticket flow.</summary>
public sealed class KitchenTicket : Entity
{
    public Guid OrderId { get; set; }
    public string OrderNumber { get; set; } = "";
    public int QueueNumber { get; set; }
    public OrderType OrderType { get; set; }
    public string? TableLabel { get; set; }
    public string? WaiterName { get; set; }
    public string? CustomerName { get; set; }
    /// <summary>Null means the default kitchen.</summary>
    public Guid? StationId { get; set; }
    public string StationNameEn { get; set; } = "";
    public string StationNameAr { get; set; } = "";
    /// <summary>The order's kitchen batch this ticket was created by.</summary>
    public int Batch { get; set; }
    public int Priority { get; set; }
    public string? OrderNotes { get; set; }
    /// <summary>The longest preparation time of the ticket's lines.</summary>
    public int ExpectedMinutes { get; set; }
    public KitchenState Status { get; set; } = KitchenState.New;
    public List<KitchenTicketItem> Items { get; set; } = [];

    public DateTime? AcceptedAt { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? ReadyAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public DateTime? CancelledAt { get; set; }

    public bool Printed { get; set; }
    public int PrintCount { get; set; }
    /// <summary>The last print failure; null when the last print succeeded.</summary>
    public string? PrintError { get; set; }
}

public sealed class KitchenTicketItem
{
    /// <summary>The order line this ticket line came from.</summary>
    public Guid OrderItemId { get; set; }
    public string NameEn { get; set; } = "";
    public string NameAr { get; set; } = "";
    public string? VariantEn { get; set; }
    public string? VariantAr { get; set; }
    public decimal Quantity { get; set; }
    public List<string> ModifiersEn { get; set; } = [];
    public List<string> ModifiersAr { get; set; } = [];
    public string? Notes { get; set; }
    public bool Voided { get; set; }
}
