/*
 * Drives kitchen tickets through their preparation states and keeps each order, its sent lines and
 * any linked delivery in step with those tickets. The public methods check permissions, do their
 * work inside one store transaction and publish KitchenChanged and OrderChanged events after it
 * commits. The internal methods run inside a transaction the caller already holds, to create,
 * void, reduce, cancel, complete or repoint tickets; they do not publish events. SyncOrderAsync
 * recomputes an order's kitchen state from all its tickets, copies each ticket's status onto its
 * lines, records a history event and moves the delivery forward. It belongs after any ticket
 * change that should show on the order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalreVik.Application.Abstractions;
using GalreVik.Application.Common;
using GalreVik.Domain.Common;
using GalreVik.Domain.Customers;
using GalreVik.Domain.Kitchen;
using GalreVik.Domain.Menu;
using GalreVik.Domain.Orders;

namespace GalreVik.Application.Kitchen;

public sealed class KitchenService : IKitchenService
{
    private readonly ServiceCore core;

    /// <summary>
    /// The forward order of states, used only by SetStatusAsync to compare positions. None and
    /// Cancelled are not in it, so Array.IndexOf returns -1 for them.
    /// </summary>
    private static readonly KitchenState[] Flow =
        [KitchenState.New, KitchenState.Accepted, KitchenState.Preparing, KitchenState.Ready, KitchenState.Completed];

    public KitchenService(ServiceCore core) => this.core = core;

    /// <summary>
    /// Without includeFinished, every open ticket is returned whatever its age. With it, tickets of
    /// any status are returned, but only those created in the last 24 hours, so an older open
    /// ticket drops out of that view.
    /// </summary>
    public async Task<List<KitchenTicket>> GetTicketsAsync(Guid? stationId, bool includeFinished,
        CancellationToken ct = default)
    {
        core.Auth.Demand("kitchen.view");
        var since = core.Clock.Now.AddHours(-24);
        var tickets = await core.Store.QueryAsync<KitchenTicket>(
            t => (stationId == null || t.StationId == stationId)
                 && (includeFinished ? t.CreatedAt >= since : (t.Status != KitchenState.Completed && t.Status != KitchenState.Cancelled)), ct);
        // Highest priority first, and within equal priority the oldest ticket first.
        return tickets.OrderByDescending(t => t.Priority).ThenBy(t => t.CreatedAt).ToList();
    }

    public async Task<KitchenTicket> SetStatusAsync(Guid ticketId, KitchenState status, CancellationToken ct = default)
    {
        core.Auth.Demand("kitchen.manage");
        // Cancelling goes through the order methods, not this one, and None is not a working
        // state.
        if (status is KitchenState.NotSent or KitchenState.Cancelled)
            throw new BusinessException("Err.Kitchen.InvalidStatus");

        var (ticket, order) = await core.Store.TransactAsync(async tx =>
        {
            var ticket = await tx.GetRequiredAsync<KitchenTicket>(ticketId);
            if (ticket.Status == KitchenState.Cancelled)
                throw new BusinessException("Err.Kitchen.Cancelled");

            var currentIndex = Array.IndexOf(Flow, ticket.Status);
            var requestedIndex = Array.IndexOf(Flow, status);
            // Forward jumps of any size are allowed, but backwards only one step. From Ready (3),
            // moving to Preparing (2) passes because 2 is not less than 2, while moving to New (0)
            // throws. A ticket whose status is outside Flow gets index -1, so any target passes.
            if (requestedIndex < currentIndex - 1)
                throw new BusinessException("Err.Kitchen.InvalidStatus");

            Apply(ticket, status, tx.Now);
            tx.Update(ticket);
            // Runs in the same transaction, so the ticket and the order it rolls up into are saved
            // together or not at all.
            var order = await SyncOrderAsync(tx, ticket.OrderId);
            return (ticket, order);
        }, ct);

        // If the order no longer exists, the event reports the requested status instead.
        core.Events.Publish(new KitchenChanged(ticket.OrderId, ticket.OrderNumber, order?.KitchenState ?? status));
        if (order != null) core.Events.Publish(new OrderChanged(order.Id, order.Number));
        return ticket;
    }

    public async Task CompleteOrderAsync(Guid orderId, CancellationToken ct = default)
    {
        // The waiter does not have kitchen.manage, yet needs to close the cycle
        // when the customer pays.
        if (!core.Auth.Has("kitchen.manage")) core.Auth.Demand("order.edit");
        // Every open ticket is marked Served. Cancelled tickets and those already served stay as
        // they are.
        var order = await core.Store.TransactAsync(async tx =>
        {
            var tickets = await tx.QueryAsync<KitchenTicket>(t =>
                t.OrderId == orderId && t.Status != KitchenState.Completed && t.Status != KitchenState.Cancelled);
            foreach (var ticket in tickets)
            {
                Apply(ticket, KitchenState.Completed, tx.Now);
                tx.Update(ticket);
            }

            return await SyncOrderAsync(tx, orderId);
        }, ct);
        // If the order is missing, the tickets are still completed but no event is published.
        if (order != null)
        {
            core.Events.Publish(new KitchenChanged(order.Id, order.Number, order.KitchenState));
            core.Events.Publish(new OrderChanged(order.Id, order.Number));
        }
    }

    /// <summary>
    /// Closes an order's kitchen tickets inside a caller's transaction.
    /// </summary>
    internal async Task CompleteTicketsInTransactionAsync(IDataTransaction tx, Order order)
    {
        // Same as CompleteOrderAsync but without SyncOrderAsync or events, so the caller must sync
        // the order and publish the events itself.
        var tickets = await tx.QueryAsync<KitchenTicket>(t =>
            t.OrderId == order.Id && t.Status != KitchenState.Completed && t.Status != KitchenState.Cancelled);
        foreach (var ticket in tickets)
        {
            Apply(ticket, KitchenState.Completed, tx.Now);
            tx.Update(ticket);
        }
    }

    /// <summary>
    /// The ticket's lifecycle instants. Moving forward fills in any earlier instant
    /// still missing; stepping backwards wipes the instants after it, since they no
    /// longer describe what happened.
    /// </summary>
    private static void Apply(KitchenTicket ticket, KitchenState status, DateTime now)
    {
        // None and Cancelled have no case below, so for them only Status changes and the instants
        // stay.
        ticket.Status = status;
        switch (status)
        {
            case KitchenState.New:
                ticket.AcceptedAt = ticket.StartedAt = ticket.ReadyAt = ticket.CompletedAt = null;
                break;
            case KitchenState.Accepted:
                // ??= keeps the first time a step was reached. A ticket that goes Preparing, then
                // back to Accepted, keeps its original AcceptedAt.
                ticket.AcceptedAt ??= now;
                ticket.StartedAt = ticket.ReadyAt = ticket.CompletedAt = null;
                break;
            case KitchenState.Preparing:
                ticket.AcceptedAt ??= now;
                ticket.StartedAt ??= now;
                ticket.ReadyAt = ticket.CompletedAt = null;
                break;
            case KitchenState.Ready:
                ticket.AcceptedAt ??= now;
                ticket.StartedAt ??= now;
                ticket.ReadyAt ??= now;
                ticket.CompletedAt = null;
                break;
            case KitchenState.Completed:
                ticket.AcceptedAt ??= now;
                ticket.StartedAt ??= now;
                ticket.ReadyAt ??= now;
                ticket.CompletedAt ??= now;
                break;
        }
    }

    /// <summary>
    /// Creates one ticket per station for the sent lines of an order and returns the
    /// created tickets.
    /// </summary>
    internal async Task<List<KitchenTicket>> CreateTicketsAsync(
        IDataTransaction tx, Order order, IReadOnlyList<OrderItem> lines, int batch)
    {
        // Loaded once and keyed by id, so each group below is a dictionary lookup.
        var stations = (await tx.QueryAsync<KitchenStation>())
            .ToDictionary(s => s.Id);
        var created = new List<KitchenTicket>();

        // Lines with no station id form one group and share a single ticket.
        foreach (var byStation in lines.GroupBy(l => l.KitchenStationId))
        {
            // A missing id, or an id with no matching station, gives the default kitchen ticket
            // with a null StationId.
            var station = byStation.Key is { } id ? stations.GetValueOrDefault(id) : null;
            var ticket = new KitchenTicket
            {
                OrderId = order.Id,
                OrderNumber = order.Number,
                QueueNumber = order.QueueNumber,
                OrderType = order.Type,
                TableLabel = order.TableLabel,
                WaiterName = order.WaiterName,
                CustomerName = order.CustomerName,
                StationId = station?.Id,
                StationNameEn = station?.NameEn ?? "Kitchen",
                StationNameAr = station?.NameAr ?? "المطبخ",
                Batch = batch,
                Priority = order.Priority,
                OrderNotes = order.Notes,
                ExpectedMinutes = byStation.Max(l => l.PreparationMinutes),
                // Only the sent lines belong to the ticket.
                Items = byStation.Select(ToTicketItem).ToList()
            };
            tx.Insert(ticket);
            created.Add(ticket);
        }

        return created;
    }

    /// <summary>
    /// Each modifier is rendered twice, once for the English list and once for the Arabic list.
    /// </summary>
    private static KitchenTicketItem ToTicketItem(OrderItem line) => new()
    {
        OrderItemId = line.Id,
        NameEn = line.NameEn,
        NameAr = line.NameAr,
        VariantEn = line.VariantNameEn,
        VariantAr = line.VariantNameAr,
        Quantity = line.Quantity,
        ModifiersEn = line.Modifiers.Select(m => m.DisplayName(false)).ToList(),
        ModifiersAr = line.Modifiers.Select(m => m.DisplayName(true)).ToList(),
        Notes = line.Notes
    };

    /// <summary>
    /// Voids the kitchen tickets of removed lines. A ticket whose items are all
    /// voided is cancelled outright; one that is mid-flight keeps its identity
    /// and simply shows the change. Returns the tickets that were touched.
    /// </summary>
    internal async Task<List<KitchenTicket>> VoidLinesAsync(
        IDataTransaction tx, Order order, IReadOnlyCollection<Guid> lineIds, DateTime now)
    {
        var affected = new List<KitchenTicket>();
        // Served tickets are included, so voiding still marks their items. Only already-cancelled
        // tickets are skipped.
        var tickets = await tx.QueryAsync<KitchenTicket>(t =>
            t.OrderId == order.Id && t.Status != KitchenState.Cancelled);
        foreach (var ticket in tickets)
        {
            var changed = false;
            // Items already voided do not count as a change, so repeating the call leaves the
            // ticket untouched and out of the result.
            foreach (var item in ticket.Items.Where(i => lineIds.Contains(i.OrderItemId) && !i.Voided))
            {
                item.Voided = true;
                changed = true;
            }
            if (!changed) continue;

            // This checks all items, including ones voided earlier, so the ticket is cancelled
            // once its last live item goes.
            if (ticket.Items.All(i => i.Voided))
            {
                ticket.Status = KitchenState.Cancelled;
                ticket.CancelledAt = now;
            }
            tx.Update(ticket);
            affected.Add(ticket);
        }
        return affected;
    }

    /// <summary>
    /// Voids only part of one line: its ticket line is set down to the remaining
    /// quantity, or voided when that is nothing at all.
    /// </summary>
    internal async Task ReduceLineAsync(
        IDataTransaction tx, Order order, Guid lineId, decimal quantity, DateTime now)
    {
        var tickets = await tx.QueryAsync<KitchenTicket>(t =>
            t.OrderId == order.Id && t.Status != KitchenState.Cancelled);
        foreach (var ticket in tickets)
        {
            // Only the first non-cancelled ticket that still holds a live item for the line is
            // reduced, and the method returns after it. If no ticket matches, nothing is written.
            var item = ticket.Items.FirstOrDefault(i => i.OrderItemId == lineId && !i.Voided);
            if (item is null) continue;

            item.Quantity -= quantity;
            // Over-reducing clamps the quantity to zero. A quantity of 2 reduced by 5 becomes 0
            // and voided, and 3 reduced by 1 leaves 2 live.
            if (item.Quantity <= 0) { item.Quantity = 0; item.Voided = true; }
            if (ticket.Items.All(i => i.Voided))
            {
                ticket.Status = KitchenState.Cancelled;
                ticket.CancelledAt = now;
            }
            tx.Update(ticket);
            return;
        }
    }

    /// <summary>
    /// Cancels every open ticket of an order along with all its items.
    /// </summary>
    internal async Task<List<KitchenTicket>> CancelOrderTicketsAsync(IDataTransaction tx, Order order, DateTime now)
    {
        var affected = new List<KitchenTicket>();
        // Served tickets are left alone, unlike in VoidLinesAsync, so food already delivered keeps
        // its record.
        var tickets = await tx.QueryAsync<KitchenTicket>(t =>
            t.OrderId == order.Id && t.Status != KitchenState.Cancelled && t.Status != KitchenState.Completed);
        foreach (var ticket in tickets)
        {
            ticket.Status = KitchenState.Cancelled;
            ticket.CancelledAt = now;
            foreach (var item in ticket.Items) item.Voided = true;
            tx.Update(ticket);
            affected.Add(ticket);
        }
        return affected;
    }

    /// <summary>
    /// Merge/split: tickets that belonged to one order are repointed at the other.
    /// </summary>
    internal static async Task ReassignTicketsAsync(IDataTransaction tx, Order from, Order to)
    {
        // Every ticket moves, whatever its status. Only the order id, number, queue number and
        // table are copied; type, waiter, customer and priority keep the source order's values.
        // Neither order is re-synced here.
        foreach (var ticket in await tx.QueryAsync<KitchenTicket>(t => t.OrderId == from.Id))
        {
            ticket.OrderId = to.Id;
            ticket.OrderNumber = to.Number;
            ticket.QueueNumber = to.QueueNumber;
            ticket.TableLabel = to.TableLabel;
            tx.Update(ticket);
        }
    }

    /// <summary>
    /// An order sits at the slowest unfinished ticket, so the kitchen picture and the
    /// waiter picture never disagree. Cancelled tickets do not hold an order back.
    /// </summary>
    internal async Task<Order?> SyncOrderAsync(IDataTransaction tx, Guid orderId, Order? loaded = null)
    {
        // A caller that already holds the order passes it in to avoid a second read and to keep
        // its in-memory changes.
        var order = loaded ?? await tx.GetAsync<Order>(orderId);
        if (order == null) return null;

        var tickets = await tx.QueryAsync<KitchenTicket>(t => t.OrderId == orderId);

        var previous = order.KitchenState;
        order.KitchenState = AggregateState(tickets);

        // Lines carry the state of their own ticket, not of the order.
        foreach (var line in order.Items.Where(l => l.IsSent))
        {
            // Cancelled tickets are searched too, so a line on a cancelled ticket reads Cancelled.
            // Sent lines found on no ticket keep their current status.
            var ticket = tickets.FirstOrDefault(t => t.Items.Any(i => i.OrderItemId == line.Id));
            if (ticket != null)
                line.KitchenStatus = line.Status == OrderLineStatus.Voided ? KitchenState.Cancelled : ticket.Status;
        }

        if (previous != order.KitchenState)
        {
            // Only forward working states are written to history. A move to New, Cancelled or None
            // changes the state without an event.
            var eventType = order.KitchenState switch
            {
                KitchenState.Accepted => "KitchenAccepted",
                KitchenState.Preparing => "Preparing",
                KitchenState.Ready => "Ready",
                KitchenState.Completed => "Served",
                _ => null
            };
            if (eventType != null)
                order.AddEvent(eventType, tx.Now, core.Session.Current?.UserId, core.Session.Current?.Username);
        }

        // Called before the update below, so any change it makes to the order is saved with it.
        OrderLifecycle.TryComplete(order, tx.Now);

        tx.Update(order);

        // The delivery moves with the kitchen: work in the kitchen means the delivery
        // is being prepared, and food that is ready waits for its courier.
        if (order.DeliveryId is { } deliveryId)
        {
            var delivery = await tx.GetAsync<Delivery>(deliveryId);
            if (delivery != null)
            {
                // The state the delivery should at least have reached. Other kitchen states map to
                // the delivery's own status, which never passes the check below.
                var floor = order.KitchenState switch
                {
                    KitchenState.Accepted or KitchenState.Preparing => DeliveryStatus.Preparing,
                    KitchenState.Ready or KitchenState.Completed => DeliveryStatus.Ready,
                    _ => delivery.Status
                };
                // The delivery only moves forward, and only while it is still Pending or
                // Preparing. Once a courier stage is reached, or the kitchen steps back, the
                // delivery is not changed. The comparison depends on the DeliveryStatus numeric
                // order.
                if (delivery.Status is DeliveryStatus.New or DeliveryStatus.Preparing
                    && floor > delivery.Status)
                {
                    delivery.Status = floor;
                    delivery.History.Add(new OrderEvent
                    {
                        At = tx.Now,
                        Type = floor.ToString(),
                        UserId = core.Session.Current?.UserId,
                        UserName = core.Session.Current?.Username
                    });
                    tx.Update(delivery);
                }
            }
        }

        return order;
    }

    /// <summary>
    /// The order state implied by its live tickets: unfinished work dominates, and a
    /// fully cancelled order reads as cancelled.
    /// </summary>
    public static KitchenState AggregateState(IReadOnlyCollection<KitchenTicket> tickets)
    {
        var live = tickets.Where(t => t.Status != KitchenState.Cancelled).ToList();
        // No tickets at all gives None. Tickets that are all cancelled give Cancelled.
        if (live.Count == 0) return tickets.Count > 0 ? KitchenState.Cancelled : KitchenState.NotSent;
        // Takes the lowest KitchenState value among live tickets. For tickets at Ready, Preparing
        // and Cancelled, the cancelled one is dropped and the result is Preparing.
        return live.Min(t => t.Status);
    }
}
