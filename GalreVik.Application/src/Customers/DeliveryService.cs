/*
 * Serves the delivery board, assigns drivers, moves deliveries through dispatch and delivery,
 * edits delivery details and saves driver records. Every method first checks a permission through
 * core.Auth. Each change loads and saves its records inside one core.Store.TransactAsync call.
 * Deliveries in Delivered or Cancelled are final and refuse every change. A DeliveryChanged event
 * goes out only after the transaction returns, so a throw inside it publishes nothing.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Application.Common;
using GalreVik.Domain.Common;
using GalreVik.Domain.Customers;
using GalreVik.Domain.Orders;

namespace GalreVik.Application.Customers;

public sealed class DeliveryService : IDeliveryService
{
    readonly ServiceCore core;

    public DeliveryService(ServiceCore core) { this.core = core; }

    public async Task<List<GalreVik.Domain.Customers.Delivery>> GetBoardAsync(bool includeFinished,
        CancellationToken ct = default)
    {
        core.Auth.Demand("delivery.view");
        // Example: a business date of the 10th gives a since of the 9th, and orders are then
        // loaded from the 2nd onward.
        var since = core.BusinessDate().AddDays(-1);
        // With includeFinished false there is no date limit, so every open delivery shows however
        // old it is. With it true, only deliveries from since onward show, whatever their status.
        var deliveries = await core.Store.QueryAsync<GalreVik.Domain.Customers.Delivery>(
            d => includeFinished ? d.BusinessDate >= since
                                 : d.Status != DeliveryStatus.Delivered && d.Status != DeliveryStatus.Cancelled, ct);
        // تسليم فُرِّغ طلبه من أصنافه ولم يُغلق — يُخفى من اللوحة.
        var orders = (await core.Store.QueryAsync<Order>(
            o => o.Type == OrderType.Delivery && o.BusinessDate >= since.AddDays(-7), ct))
            .ToDictionary(o => o.Id);
        // A delivery whose order falls outside the loaded window is kept, because TryGetValue
        // fails. The board is sorted by the Status enum's order, then oldest first.
        return deliveries
            .Where(d => !orders.TryGetValue(d.OrderId, out var o) || o.ActiveItems.Any() || o.IsFinal)
            .OrderBy(d => d.Status).ThenBy(d => d.CreatedAt).ToList();
    }

    public async Task<GalreVik.Domain.Customers.Delivery> AssignDriverAsync(Guid deliveryId, Guid? driverId,
        CancellationToken ct = default)
    {
        core.Auth.Demand("delivery.manage");
        var d = await core.Store.TransactAsync(async tx =>
        {
            var delivery = await tx.GetRequiredAsync<GalreVik.Domain.Customers.Delivery>(deliveryId);
            // Any status that is not final, including OutForDelivery, accepts a new driver.
            if (delivery.Status is DeliveryStatus.Delivered or DeliveryStatus.Cancelled)
                throw new BusinessException("Err.Delivery.Final");
            // A null driverId clears the assignment: the id, name and AssignedAt become null, and
            // the history note is "-".
            var driver = driverId is { } id ? await tx.GetRequiredAsync<Driver>(id) : null;
            if (driver is not null && !driver.IsActive) throw new BusinessException("Err.Delivery.DriverInactive");
            delivery.DriverId = driver?.Id;
            delivery.DriverName = driver?.Name;
            delivery.AssignedAt = driver is null ? null : tx.Now;
            delivery.History.Add(new OrderEvent
            {
                At = tx.Now, Type = "Driver", UserId = core.User.UserId, UserName = core.User.Username,
                Note = driver?.Name ?? "-",
            });
            tx.Update(delivery);
            return delivery;
        }, ct);
        core.Events.Publish(new DeliveryChanged(d.Id));
        return d;
    }

    public async Task<GalreVik.Domain.Customers.Delivery> SetStatusAsync(Guid deliveryId, DeliveryStatus status,
        CancellationToken ct = default)
    {
        core.Auth.Demand("delivery.manage");
        // The status is rejected before anything is loaded, so a cancellation never reaches the
        // transaction.
        if (status is DeliveryStatus.Cancelled)
            throw new BusinessException("Err.Delivery.CancelViaOrder");   // إلغاء التسليم إلغاءٌ للطلب ذاته

        var d = await core.Store.TransactAsync(async tx =>
        {
            var delivery = await tx.GetRequiredAsync<GalreVik.Domain.Customers.Delivery>(deliveryId);
            var order = await tx.GetRequiredAsync<Order>(delivery.OrderId);
            if (delivery.Status is DeliveryStatus.Delivered or DeliveryStatus.Cancelled)
                throw new BusinessException("Err.Delivery.Final");
            // The order's own state is checked as well, since a cancelled order can
            // still have a delivery that is not final.
            if (order.Status is OrderStatus.Cancelled)
                throw new BusinessException("Err.Order.NotOpen");

            // Dispatch needs a driver and at least one active item. The collectable amount is
            // fixed here from the order's balance. Example: a balance of 30 at dispatch stores 30
            // even if payments change later. Setting OutForDelivery again refreshes both
            // DispatchedAt and this amount.
            if (status is DeliveryStatus.OutForDelivery)
            {
                if (delivery.DriverId is null) throw new BusinessException("Err.Delivery.NoDriver");
                if (!order.ActiveItems.Any()) throw new BusinessException("Err.Order.Empty");
                delivery.DispatchedAt = tx.Now;
                // المتبقي على الطلب هو ما يقبضه المندوب — وهو صفر إن دُفع كاملاً.
                delivery.AmountToCollect = order.Balance;
            }

            if (status is DeliveryStatus.Delivered)
            {
                // Delivered is reachable only from OutForDelivery. The handover also needs the
                // order fully paid, and the error carries the outstanding balance.
                if (delivery.Status != DeliveryStatus.OutForDelivery)
                    throw new BusinessException("Err.Delivery.NotDispatched");
                if (order.PaymentState != PaymentState.Paid)
                    throw new BusinessException("Err.Delivery.Unpaid", order.Balance);
                delivery.DeliveredAt = tx.Now;
                delivery.AmountToCollect = 0;
            }

            // Any other status gets only the finality and order-state checks above.
            delivery.Status = status;
            delivery.History.Add(new OrderEvent
            {
                At = tx.Now, Type = status.ToString(), UserId = core.User.UserId, UserName = core.User.Username,
            });
            tx.Update(delivery);

            // The order gets a matching event in the same transaction, so the two histories are
            // saved together.
            order.AddEvent("DeliveryStatus", tx.Now, core.User.UserId, core.User.Username,
                OrderNote.Of("Value", OrderNote.Enum(status)));
            tx.Update(order);
            return delivery;
        }, ct);
        core.Events.Publish(new DeliveryChanged(d.Id));
        return d;
    }

    public async Task<GalreVik.Domain.Customers.Delivery> UpdateDetailsAsync(Guid deliveryId,
        string? address, string? phone, string? notes, CancellationToken ct = default)
    {
        // تُعدَّل بصلاحية الطلب أو صلاحية التوصيل — أيهما كان يكفي.
        if (!core.Auth.Has("delivery.manage")) core.Auth.Demand("order.edit");
        // The address is checked before the transaction starts. A blank address never opens one.
        if (string.IsNullOrWhiteSpace(address)) throw new BusinessException("Err.Delivery.Address");
        var d = await core.Store.TransactAsync(async tx =>
        {
            var delivery = await tx.GetRequiredAsync<GalreVik.Domain.Customers.Delivery>(deliveryId);
            if (delivery.Status is DeliveryStatus.Delivered or DeliveryStatus.Cancelled)
                throw new BusinessException("Err.Delivery.Final");
            delivery.Address = address.Trim();
            // A null phone is stored as an empty string, and blank notes are stored as null.
            delivery.Phone = phone?.Trim() ?? "";
            delivery.Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
            tx.Update(delivery);
            return delivery;
        }, ct);
        core.Events.Publish(new DeliveryChanged(d.Id));
        return d;
    }

    public async Task<List<Driver>> GetDriversAsync(bool includeInactive = false, CancellationToken ct = default)
    {
        core.Auth.Demand("delivery.view");
        var list = await core.Store.QueryAsync<Driver>(d => includeInactive || d.IsActive, ct);
        return list.OrderBy(d => d.Name).ToList();
    }

    public async Task<Driver> SaveDriverAsync(Driver driver, CancellationToken ct = default)
    {
        core.Auth.Demand("delivery.manage");
        if (string.IsNullOrWhiteSpace(driver.Name)) throw new BusinessException("Err.Required", "Name");
        // The length rule applies to the result of CustomerService.Phone, not to the raw input.
        if (CustomerService.Phone(driver.Phone).Length < 6) throw new BusinessException("Err.Customer.Phone");
        await core.Store.TransactAsync(async tx =>
        {
            // Saving inserts or updates by Id. On update the stored Version is copied onto the
            // incoming object, so any Version the caller sent is overwritten.
            var existing = await tx.GetAsync<Driver>(driver.Id);
            if (existing is null) tx.Insert(driver);
            else { driver.Version = existing.Version; tx.Update(driver); }
            // The audit entry is written through the same transaction as the driver. Unlike the
            // delivery methods, this one publishes no event.
            await core.Audit.WriteAsync(tx, new Audit.AuditEntry("MasterDataChange")
            {
                Description = "driver",
                EntityType = nameof(Driver), EntityId = driver.Id, EntityRef = driver.Name,
            });
        }, ct);
        // The caller's own instance is returned, with its Version possibly replaced.
        return driver;
    }
}
