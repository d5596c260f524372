/*
 * Completes a paid order, stamping the completion time and adding an event, once the kitchen is
 * finished or no active item is still sent.
 */
using GalreVik.Domain.Orders;

namespace GalreVik.Application.Kitchen;

/// <summary>Marks a paid order completed when the kitchen no longer holds it.</summary>
public static class OrderLifecycle
{
    public static void TryComplete(Order order, DateTime now)
    {
        if (order.Status != OrderStatus.Paid) return;

        // An order with no kitchen work, or one the kitchen has finished, completes at once;
        // otherwise no active item may still be sent.
        bool kitchenDone = order.KitchenState is KitchenState.NotSent or KitchenState.Completed;

        // All is true for an empty sequence, so an order with no active items completes whatever
        // its kitchen state.
        if (kitchenDone || order.ActiveItems.All(i => !i.IsSent))
        {
            order.Status = OrderStatus.Completed;
            order.CompletedAt = now;
            order.AddEvent("Completed", now);
        }
    }
}
