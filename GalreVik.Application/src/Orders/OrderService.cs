/*
 * Runs restaurant orders from creation through editing, holding, kitchen dispatch and
 * cancellation, and also handles table transfers, merges and splits. Almost every public change
 * goes through MutateAsync. It loads the order inside one store transaction, applies the change,
 * recalculates totals and refuses a result whose total falls below what is already paid. It then
 * saves and publishes change events once the transaction has returned. Table status, delivery
 * records, kitchen tickets, stock waste and audit entries are written inside that same
 * transaction, so either all of them land or none do. DemandEdit and core.Auth decide who may do
 * what.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Application.Audit;
using GalreVik.Application.Common;
using GalreVik.Application.Inventory;
using GalreVik.Application.Kitchen;
using GalreVik.Application.Security;
using GalreVik.Application.Tables;
using GalreVik.Domain.Cash;
using GalreVik.Domain.Common;
using GalreVik.Domain.Customers;
using GalreVik.Domain.Kitchen;
using GalreVik.Domain.Menu;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Payments;
using GalreVik.Domain.Security;
using GalreVik.Domain.Settings;
using GalreVik.Domain.Tables;

namespace GalreVik.Application.Orders;

/// <summary>
/// The whole lifecycle of an order: open → edit → hold → kitchen, with the side doors
/// (void, cancel, discard), table movements, merges and splits.
///
/// Every state change happens inside one transaction; meaningful changes are written
/// to the order's own journal and the sensitive ones also to the audit trail.
///
///   * voiding a line that has already gone to the kitchen is a kitchen event — its
///     ticket line is reduced and, by policy, the food it consumed becomes waste;
///   * discounts and price changes are weighed against the cashier's maximum, and the
///     people who vouch for them are written down.
/// </summary>
public sealed class OrderService : IOrderService
{
    /// <summary>
    /// Shared application plumbing used throughout: store and transactions, Auth rights and
    /// approvals, License, POS and pricing settings, numbering sequences, audit writer, event bus,
    /// the current user, currency rounding and business-date calculation.
    /// </summary>
    private readonly ServiceCore core;
    /// <summary>
    /// Used to create, reduce, cancel and reassign kitchen tickets and to sync the order's kitchen
    /// state. Every call passes the current transaction, so ticket changes commit or roll back
    /// together with the order.
    /// </summary>
    private readonly KitchenService kitchen;
    /// <summary>
    /// Used only to cost voided food as waste when the VoidedSentItemsAsWaste policy is on. The
    /// returned cost ends up in the void audit description.
    /// </summary>
    private readonly IStockEngine stock;

    public OrderService(ServiceCore core, KitchenService kitchen, IStockEngine stock)
    {
        this.core = core;
        this.kitchen = kitchen;
        this.stock = stock;
    }

    /// <summary>
    /// Read only when looking up the open shift for this terminal.
    /// </summary>
    private ISessionContext Session => core.Session;


    public async Task<Order> GetAsync(Guid orderId, CancellationToken ct = default)
    {
        // Reading a single order needs any one of the four view rights checked in
        // DemandAnyOrderAccess. It runs straight against the store, outside any transaction.
        DemandAnyOrderAccess();
        return await core.Store.GetRequiredAsync<Order>(orderId);
    }

    public async Task<Order?> FindByNumberAsync(string number, CancellationToken ct = default)
    {
        DemandAnyOrderAccess();
        // Both sides are lowercased and the input is trimmed, so " ab12 " finds an order numbered
        // "AB12". When several orders match, the first one the store returns wins, and no match
        // gives null.
        var n = number.Trim();
        return (await core.Store.QueryAsync<Order>(o => o.Number.ToLower() == n.ToLower(), ct)).FirstOrDefault();
    }

    public async Task<List<Order>> SearchAsync(OrderQuery query, CancellationToken ct = default)
    {
        // Search is open to holders of orders.view. Anyone else must hold refund.execute.
        if (!core.Auth.Has("orders.view")) core.Auth.Demand("refund.execute");
        var from = query.From ?? DateOnly.MinValue;
        var to = query.To ?? DateOnly.MaxValue;
        // Missing From/To dates become the widest possible range, and every null filter matches
        // all orders. Status and type are compared as integers on both sides.
        var all = await core.Store.QueryAsync<Order>(o =>
            o.BusinessDate >= from && o.BusinessDate <= to
            && (query.Status == null || (int)o.Status == (int?)query.Status)
            && (query.Type == null || (int)o.Type == (int?)query.Type)
            && (query.CashierId == null || o.CashierId == query.CashierId)
            && (query.CustomerId == null || o.CustomerId == query.CustomerId), ct);
        // Free-text matching runs in memory after the store query. The number, customer name and
        // table label use case-insensitive contains, the phone uses plain contains, and the queue
        // number must match exactly as text. So "12" matches queue 12 but not queue 120, while it
        // matches any order number containing "12".
        if (!string.IsNullOrWhiteSpace(query.Text))
        {
            var t = query.Text.Trim();
            all = all.Where(o => o.Number.Contains(t, StringComparison.OrdinalIgnoreCase)
                || o.QueueNumber.ToString() == t
                || (o.CustomerName?.Contains(t, StringComparison.OrdinalIgnoreCase) ?? false)
                || (o.CustomerPhone?.Contains(t) ?? false)
                || (o.TableLabel?.Contains(t, StringComparison.OrdinalIgnoreCase) ?? false))
                .ToList();
        }
        // Newest orders come first and the list is cut at query.Max. A Max of zero yields an empty
        // list.
        return [.. all.OrderByDescending(o => o.CreatedAt).Take(query.Max)];
    }

    /// <summary>Orders parked by the cashier ("hold").</summary>
    public async Task<List<Order>> GetHeldOrdersAsync(CancellationToken ct = default)
    {
        core.Auth.Demand("pos.view");
        // Only Held orders are returned, sorted by the time they were parked so the oldest hold is
        // listed first.
        var held = await core.Store.QueryAsync<Order>(o => (int)o.Status == (int)OrderStatus.Held, ct);
        return [.. held.OrderBy(o => o.HeldAt)];
    }

    public async Task<List<Order>> GetOpenOrdersAsync(CancellationToken ct = default)
    {
        core.Auth.Demand("pos.view");
        // Here "open" means Open or Held only. An order that has moved on to a final status drops
        // out of this list.
        var open = await core.Store.QueryAsync<Order>(
            o => (int)o.Status == (int)OrderStatus.Open || (int)o.Status == (int)OrderStatus.Held, ct);
        return [.. open.OrderBy(o => o.CreatedAt)];
    }

    
    private void DemandAnyOrderAccess()
    {
        // Any single view right (POS, orders, kitchen or delivery) is enough. Otherwise Demand is
        // called with orders.view as the right being asked for.
        if (core.Auth.Has("pos.view") || core.Auth.Has("orders.view")
            || core.Auth.Has("kitchen.view") || core.Auth.Has("delivery.view")) return;
        core.Auth.Demand("orders.view");
    }

    public async Task<Order> CreateAsync(NewOrderRequest request, CancellationToken ct = default)
    {
        // Rights, license and request shape are all checked before any transaction starts, so a
        // refused request touches nothing in the store.
        core.Auth.Demand("order.create");
        core.License.DemandSelling();
        var pos = core.Pos;

        if (!pos.EnabledOrderTypes.Contains(request.Type))
            throw new BusinessException("Err.Order.TypeDisabled");
        if (request.Type == OrderType.DineIn && request.TableIds.Count == 0)
            throw new BusinessException("Err.Order.TableRequired");
        // The guest count must lie between 0 and 500 inclusive. SetDetailsAsync applies the same
        // range.
        if (request.Guests is < 0 or > 500)
            throw new BusinessException("Err.Order.Guests");

        var user = core.User;

        // Numbering, table occupation, the order insert and the delivery record all commit as one
        // unit. A failure anywhere, for example a busy table, rolls back the sequence numbers that
        // were consumed as well.
        var created = await core.Store.TransactAsync(async tx =>
        {
            // The shift may be null when policy allows orders without an open till, and the order
            // then carries a null ShiftId.
            var shift = await RequireShiftAsync(tx);
            var businessDate = core.BusinessDate(tx.Now);
            // The business date comes from the transaction clock, so an order started just before
            // a day close is checked against the same date it will be stamped with.
            await EnsureDayOpenAsync(tx, businessDate);

            // The order number comes from the shared "order" sequence. The queue number comes from
            // a sequence whose key embeds the business date as yyyyMMdd, so each business date
            // counts separately. Service charge applies only to dine-in and the default delivery
            // fee only to delivery.
            var order = new Order
            {
                Number = await core.Numbers.NextAsync(tx, "order"),
                QueueNumber = (int)await core.Numbers.NextValueAsync(tx, $"queue:{businessDate:yyyyMMdd}"),
                BusinessDate = businessDate,
                Type = request.Type,
                Guests = request.Guests,
                CashierId = user.UserId,
                CashierName = user.FullName,
                ShiftId = shift?.Id,
                ServiceChargePercent = request.Type == OrderType.DineIn ? pos.ServiceChargePercent : 0,
                DeliveryFee = request.Type == OrderType.Delivery ? pos.DefaultDeliveryFee : 0,
            };

            // Pin the table.
            if (request.Type == OrderType.DineIn)
            {
                // Collects table names in request order to build the combined label.
                var labels = new List<string>();
                // Distinct stops a repeated ID from occupying the same table twice or appearing
                // twice in the label. Each table must be active, not out of service and free of
                // any other open order. It is then marked Occupied with its reservation cleared,
                // and the first table that has a waiter supplies the order's waiter.
                foreach (var tableId in request.TableIds.Distinct())
                {
                    var table = await tx.GetRequiredAsync<DiningTable>(tableId);
                    if (!table.IsActive || table.Status == TableStatus.OutOfService)
                        throw new BusinessException("Err.Table.OutOfService", table.Name);
                    if (await TableService.HasOpenOrderAsync(tx, tableId))
                        throw new BusinessException("Err.Table.HasOrder");
                    table.Status = TableStatus.Occupied;
                    table.StatusChangedAt = tx.Now;
                    table.ReservedFor = null;
                    table.ReservedAt = null;
                    tx.Update(table);
                    order.TableIds.Add(table.Id);
                    labels.Add(table.Name);
                    if (order.WaiterId == null && table.WaiterId != null)
                    {
                        order.WaiterId = table.WaiterId;
                        order.WaiterName = table.WaiterName;
                    }
                }
                // Tables "T1" and "T2" give the label "T1 + T2". Kitchen tickets copy this label
                // later.
                order.TableLabel = string.Join(" + ", labels);
            }
            // A waiter named in the request replaces any waiter taken from the tables.
            if (request.WaiterId is { } waiterId)
            {
                var waiter = await tx.GetRequiredAsync<GalreVik.Domain.Security.User>(waiterId);
                order.WaiterId = waiter.Id;
                order.WaiterName = waiter.FullName;
            }
            if (request.CustomerId is { } customerId)
                await ApplyCustomerAsync(tx, order, customerId);

            // The journal's first entry records the order type.
            order.AddEvent("Created", tx.Now, user.UserId, user.Username,
                OrderNote.Of("Value", OrderNote.Enum(request.Type)));
            // Totals are computed before the insert so the stored order carries correct amounts
            // from the start.
            Recalculate(order);
            tx.Insert(order);

            // A delivery order gets its delivery board record in the same transaction as the order
            // itself.
            if (order.Type == OrderType.Delivery) await SyncDeliveryAsync(tx, order);
            return order;
        }, ct);

        // Events are published only after the transaction has returned. TablesChanged goes out
        // when tables were pinned.
        Publish(created, tablesChanged: created.TableIds.Count > 0);
        return created;
    }

    /// <summary>
    /// The till a new order is allowed to use. With no shift open the policy decides: a
    /// till that must be counted refuses the order, a casual one opens it unattributed.
    /// </summary>
    private async Task<CashShift?> RequireShiftAsync(IDataTransaction tx)
    {
        // Looks for an Open shift on this session's terminal. If several exist, the first one the
        // store returns is used.
        var shift = (await tx.QueryAsync<CashShift>(
                s => (int)s.Status == (int)ShiftStatus.Open && s.TerminalId == Session.TerminalId))
            .FirstOrDefault();
        // With no open shift the result is null, unless the POS setting demands an open shift, in
        // which case the order is refused.
        if (shift == null && core.Pos.RequireOpenShift) throw new BusinessException("Err.Shift.NotOpen");
        return shift;
    }

    /// <summary>A day that has been closed takes no more work until someone reopens it.</summary>
    private async Task EnsureDayOpenAsync(IDataTransaction tx, DateOnly businessDate)
    {
        // A DayClose counts as closing the date only while ReopenedAt is null. Reopened closes are
        // ignored.
        var closed = await tx.AnyAsync<DayClose>(d => d.BusinessDate == businessDate && d.ReopenedAt == null);
        if (closed) throw new BusinessException("Err.Day.Closed");
    }

    private static async Task ApplyCustomerAsync(IDataTransaction tx, Order order, Guid customerId)
    {
        // Copies the customer's name and phone onto the order as a snapshot. Later edits to the
        // customer record leave this order unchanged.
        var customer = await tx.GetRequiredAsync<Customer>(customerId);
        order.CustomerId = customer.Id;
        order.CustomerName = customer.Name;
        order.CustomerPhone = customer.Phone;
    }

    /// <summary>
    /// Add a menu item to an open order. If the same item with the same modifiers already
    /// sits on the order, unsent and untouched, the quantities merge into one line — that is
    /// what the cashier expects when they tap an item twice.
    /// </summary>
    public async Task<Order> AddItemAsync(Guid orderId, AddItemRequest request, CancellationToken ct = default)
    {
        // Quantity must be greater than 0 and at most 9999, and this is checked before the order
        // is loaded. Fractional quantities are not rejected here.
        if (request.Quantity <= 0 || request.Quantity > 9999) throw new BusinessException("Err.Order.Quantity");
        
        core.License.DemandSelling();

        // Runs inside MutateAsync, so totals are recalculated and the paid-amount check runs after
        // the line is added.
        return await MutateAsync(orderId, async (tx, order) =>
        {
            DemandEdit(order);
            var item = await tx.GetRequiredAsync<MenuItem>(request.MenuItemId);
            if (!item.IsActive) throw new BusinessException("Err.Menu.Inactive");
            if (item.IsOutOfStock) throw new BusinessException("Err.Menu.OutOfStock", item.NameEn);

            // Only active variants are considered. When the item has none, variant stays null and
            // the item price is used, even if a VariantId was sent.
            var variants = item.Variants.Where(v => v.IsActive).ToList();
            ItemVariant? variant = null;
            if (variants.Count > 0)
            {
                if (request.VariantId is { } vid)
                    variant = variants.FirstOrDefault(v => v.Id == vid);
                // The default or first variant is used only when no variant was requested. A
                // requested ID that is unknown or inactive leaves variant null and raises
                // VariantRequired instead of falling back.
                variant ??= request.VariantId == null
                    ? (variants.FirstOrDefault(v => v.IsDefault) ?? variants[0])
                    : null;
                if (variant == null) throw new BusinessException("Err.Menu.VariantRequired");
            }

            // Modifiers are validated and snapshotted before pricing. Their prices are not added
            // into price here.
            var modifiers = await ValidateModifiersAsync(tx, item, request.Modifiers);
            var price = variant?.Price ?? item.Price;
            // Open-price items take the price from the request, rounded to currency. A missing or
            // negative price is refused, while zero is accepted.
            if (item.OpenPrice)
            {
                if (request.OpenPrice is null or < 0) throw new BusinessException("Err.Order.OpenPriceRequired");
                price = core.Round(request.OpenPrice.Value);
            }

            // The category is optional: a missing one only removes the category station from the
            // station fallback chain.
            var category = await tx.GetAsync<MenuCategory>(item.CategoryId);
            var tax = core.Settings.Current<TaxSettings>();
            // Blank notes become null, so a blank note and no note count as equal when looking for
            // a line to merge into.
            string? notes = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes.Trim();

            // Merge into an identical unsent line.
            var merge = order.Items.FirstOrDefault(l =>
                l.Status == OrderLineStatus.Active && !l.IsSent && l.MenuItemId == item.Id
                && l.VariantId == variant?.Id && l.Discount == null && l.PriceOverride == null
                && l.UnitPrice == price && l.Notes == notes
                && SameModifiers(l.Modifiers, modifiers) && !item.OpenPrice);
            // A merge needs an active, unsent line with the same item, variant, unit price, notes
            // and modifiers, with no discount and no price override, and never an open-price item.
            // Tapping the same burger twice turns one line of 1 into one line of 2. Tapping it
            // after the first one was sent creates a new line.
            if (merge != null)
            {
                // The merged line keeps its own LineNo, price and modifier snapshot; only the
                // quantity grows.
                merge.Quantity += request.Quantity;
            }
            else
            {
                order.Items.Add(new OrderItem
                {
                    LineNo = order.Items.Count == 0 ? 1 : order.Items.Max(i => i.LineNo) + 1,
                    MenuItemId = item.Id,
                    VariantId = variant?.Id,
                    CategoryId = item.CategoryId,
                    NameEn = item.NameEn,
                    NameAr = item.NameAr,
                    VariantNameEn = variant?.NameEn,
                    VariantNameAr = variant?.NameAr,
                    Sku = variant?.Sku ?? item.Sku,
                    Quantity = request.Quantity,
                    UnitPrice = price,
                    OriginalUnitPrice = price,
                    Modifiers = modifiers,
                    Notes = notes,
                    TaxRate = tax.Enabled && item.IsTaxable ? item.TaxRate ?? tax.DefaultRate : 0,
                    KitchenStationId = item.KitchenStationId ?? category?.KitchenStationId
                        ?? await DefaultStationAsync(tx),
                    PreparationMinutes = item.PreparationMinutes,
                    UnitCost = variant?.Cost ?? item.Cost,
                });
            }
            // The event records the quantity of this tap, whether it merged or added a line.
            order.AddEvent("Modified", tx.Now, core.User.UserId, core.User.Username,
                OrderNote.Of("Added", OrderNote.Qty(request.Quantity), OrderNote.Name(item.NameEn, item.NameAr)));
        }, ct);
    }

    /// <summary>
    /// Picks the active station with the lowest DisplayOrder, or null when there is no active
    /// station.
    /// </summary>
    private static async Task<Guid?> DefaultStationAsync(IDataTransaction tx) =>
        (await tx.QueryAsync<KitchenStation>(s => s.IsActive)).OrderBy(s => s.DisplayOrder)
            .FirstOrDefault()?.Id;

    /// <summary>Same modifiers as an existing line, compared without caring about order.</summary>
    private static bool SameModifiers(List<OrderItemModifier> a, List<OrderItemModifier> b)
    {
        // The count check comes first because Zip stops at the shorter list and could otherwise
        // hide extra entries.
        if (a.Count != b.Count) return false;
        // Both lists are sorted by OptionId and compared on option and quantity only, so A×1 with
        // B×2 equals B×2 with A×1. Snapshotted prices and names play no part in the comparison.
        return a.OrderBy(m => m.OptionId).Zip(b.OrderBy(m => m.OptionId))
            .All(p => p.First.OptionId == p.Second.OptionId && p.First.Quantity == p.Second.Quantity);
    }

    private static async Task<List<OrderItemModifier>> ValidateModifiersAsync(
        IDataTransaction tx, MenuItem item, List<ModifierSelection> selections)
    {
        var result = new List<OrderItemModifier>();
        // Every selection must belong to a group attached to the item. Anything else is refused
        // before any group is read.
        if (selections.Any(s => !item.ModifierGroupIds.Contains(s.GroupId)))
            throw new BusinessException("Err.Modifier.NotForItem");

        // The loop walks the item's groups, not the selections, so a required group the cashier
        // skipped is still caught.
        foreach (var groupId in item.ModifierGroupIds)
        {
            // Group and option lists are small; reading them again inside the write
            // transaction keeps the snapshot on the line consistent with the prices the
            // customer was shown.
            var group = await tx.GetAsync<ModifierGroup>(groupId);
            // Missing or inactive groups are skipped entirely, so selections made for them add
            // nothing to the result.
            if (group == null || !group.IsActive) continue;
            var chosen = selections.Where(s => s.GroupId == groupId).ToList();
            // The same option may not appear twice in a group. More of one option is expressed
            // through its quantity.
            if (chosen.GroupBy(c => c.OptionId).Any(g => g.Count() > 1))
                throw new BusinessException("Err.Modifier.Duplicate");
            // Group limits count quantities, not options. Cheese ×2 plus bacon ×1 counts as 3.
            var totalQuantity = chosen.Sum(c => c.Quantity);
            // The English group name is used in messages, or the Arabic one when the English name
            // is empty.
            var name = group.NameEn.Length > 0 ? group.NameEn : group.NameAr;
            // A required group needs at least max(1, MinSelections). With MinSelections 0 one pick
            // is enough, and with 3 it needs 3. MinSelections is not enforced for groups that are
            // not required.
            if (group.IsRequired && totalQuantity < Math.Max(1, group.MinSelections))
                throw new BusinessException("Err.Modifier.Required", name);
            // A single-choice group allows one option, but that option's quantity can still be
            // above 1.
            if (!group.AllowMultiple && chosen.Count > 1)
                throw new BusinessException("Err.Modifier.Single", name);
            // MaxSelections of zero or less means there is no group cap.
            if (group.MaxSelections > 0 && totalQuantity > group.MaxSelections)
                throw new BusinessException("Err.Modifier.Max", name, group.MaxSelections);

            foreach (var selection in chosen)
            {
                // The option must exist in this group and be active.
                var option = group.Options.FirstOrDefault(o => o.Id == selection.OptionId && o.IsActive)
                             ?? throw new BusinessException("Err.Modifier.Option");
                // Modifier quantities must be positive whole numbers, so 1.5 is refused.
                if (selection.Quantity <= 0 || selection.Quantity != Math.Floor(selection.Quantity))
                    throw new BusinessException("Err.Order.Quantity");
                // An option MaxQuantity of zero or less is treated as 1.
                if (selection.Quantity > Math.Max(1, option.MaxQuantity))
                    throw new BusinessException("Err.Modifier.Max", option.NameEn, option.MaxQuantity);
                // Names and price are copied onto the line so later menu edits leave existing
                // orders unchanged.
                result.Add(new OrderItemModifier
                {
                    GroupId = group.Id,
                    OptionId = option.Id,
                    GroupNameEn = group.NameEn,
                    GroupNameAr = group.NameAr,
                    NameEn = option.NameEn,
                    NameAr = option.NameAr,
                    Quantity = selection.Quantity,
                    UnitPrice = option.Price,
                });
            }
        }
        return result;
    }

    /// <summary>
    /// Quantity changes. Lines still in the prepare bucket cost nothing to undo; lines the
    /// chefs have seen may have been half-cooked already, so a reduction voids the
    /// difference (with reason and audit) and reverses the kitchen ticket.
    ///
    /// Adding to a line the kitchen has seen is deliberately not allowed here: the
    /// extra servings need their own ticket so the cook sees that they are new.
    /// </summary>
    public async Task<Order> ChangeQuantityAsync(
        Guid orderId, Guid lineId, decimal quantity,
        VoidRequest? voidReason = null, ApprovalToken? approval = null, CancellationToken ct = default)
    {
        // The same 1 to 9999 range as AddItemAsync, checked before loading the order. Setting the
        // current quantity again changes nothing and writes no event.
        if (quantity <= 0 || quantity > 9999) throw new BusinessException("Err.Order.Quantity");
        return await MutateAsync(orderId, async (tx, order) =>
        {
            DemandEdit(order);
            var line = ActiveLine(order, lineId);
            if (quantity == line.Quantity) return;

            // Unsent lines change in place. A decrease needs void approval only when the
            // AuthorizeRemovingUnsentItems policy is on, and it is audited only when the approval
            // step returned an outcome. An increase never needs approval.
            if (!line.IsSent)
            {
                if (quantity < line.Quantity && core.Pos.AuthorizeRemovingUnsentItems)
                {
                    var outcome = core.Auth.Require(approval, "order.void_item");
                    if (outcome != null)
                        await AuditVoidAsync(tx, order, line, line.Quantity - quantity, voidReason, outcome, sent: false);
                }
                line.Quantity = quantity;
                order.AddEvent("Modified", tx.Now, core.User.UserId, core.User.Username,
                    OrderNote.Of("QtyChanged", LineName(line), OrderNote.Qty(quantity)));
                return;
            }

            // Sent lines may only go down, and only with a reason code.
            if (quantity > line.Quantity) throw new BusinessException("Err.Order.SentLineIncrease");
            if (voidReason == null || string.IsNullOrWhiteSpace(voidReason.ReasonCode))
                throw new BusinessException("Err.Reason.Required");
            var voidOutcome = core.Auth.Require(approval, "order.void_item");
            // The removed amount is split off rather than deleted. For a line of 5 cut to 3, the
            // line keeps 3 and stays active, and a copy holding 2 is added as a voided line with
            // the next LineNo. The void stays visible on the order this way.
            var removed = line.Quantity - quantity;
            // The clone is a deep copy, so the tail line has its own modifiers and discount. It
            // gets a new Id so both lines can sit on the order together.
            var tail = Json.Clone(line);
            tail.Id = Guid.NewGuid();
            tail.LineNo = order.Items.Max(i => i.LineNo) + 1;
            tail.Quantity = removed;
            MarkVoided(tail, voidReason, voidOutcome, tx.Now);
            line.Quantity = quantity;
            order.Items.Add(tail);
            // The ticket is reduced through the original line's Id, which is the one the kitchen
            // ticket knows. Waste and audit use the voided tail line.
            await AfterVoidAsync(tx, order, tail, removed, voidReason, voidOutcome, kitchenLineId: line.Id);
        }, ct);
    }

    /// <summary>
    /// Modifier or note change on a line, refused once the line has reached the kitchen.
    /// </summary>
    public async Task<Order> UpdateLineAsync(
        Guid orderId, Guid lineId, List<ModifierSelection>? modifiers,
        string? notes, Guid? variantId = null, CancellationToken ct = default) =>
        await MutateAsync(orderId, async (tx, order) =>
        {
            // Only unsent active lines can be edited here. Everything the kitchen has already seen
            // is frozen.
            DemandEdit(order);
            var line = ActiveLine(order, lineId);
            if (line.IsSent) throw new BusinessException("Err.Order.LineSent");
            var item = await tx.GetRequiredAsync<MenuItem>(line.MenuItemId);
            // On a variant change, price follows the new variant unless the line carries a price
            // override or the item is open-priced. Cost and SKU always follow the variant.
            if (variantId is { } vid && vid != line.VariantId)
            {
                var variant = item.Variants.FirstOrDefault(v => v.Id == vid && v.IsActive)
                              ?? throw new BusinessException("Err.Menu.VariantRequired");
                line.VariantId = variant.Id;
                line.VariantNameEn = variant.NameEn;
                line.VariantNameAr = variant.NameAr;
                if (line.PriceOverride == null && !item.OpenPrice)
                    line.UnitPrice = line.OriginalUnitPrice = variant.Price;
                line.UnitCost = variant.Cost;
                line.Sku = variant.Sku ?? item.Sku;
            }
            // Null modifiers leave the current ones untouched. An empty list revalidates with no
            // selections, so any required group will then fail.
            if (modifiers != null) line.Modifiers = await ValidateModifiersAsync(tx, item, modifiers);
            // Notes are always overwritten, and null or blank clears them.
            line.Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();

            order.AddEvent("Modified", tx.Now, core.User.UserId, core.User.Username,
                OrderNote.Of("Value", LineName(line)));
        }, ct);

    /// <summary>
    /// Remove a line. Unsent lines simply disappear; sent lines void through the ticket.
    /// </summary>
    public async Task<Order> RemoveLineAsync(
        Guid orderId, Guid lineId, VoidRequest reason,
        ApprovalToken? approval = null, CancellationToken ct = default) =>
        await MutateAsync(orderId, async (tx, order) =>
        {
            DemandEdit(order);
            var line = ActiveLine(order, lineId);
            // An unsent line is deleted outright, with no voided record kept. Approval is required
            // only when policy says so, and the audit entry is written only when approval produced
            // an outcome.
            if (!line.IsSent)
            {
                var outcome = core.Pos.AuthorizeRemovingUnsentItems ? core.Auth.Require(approval, "order.void_item") : null;
                order.Items.Remove(line);
                order.AddEvent("Modified", tx.Now, core.User.UserId, core.User.Username,
                    OrderNote.Of("Removed", OrderNote.Qty(line.Quantity), LineName(line)));
                if (outcome != null)
                    await AuditVoidAsync(tx, order, line, line.Quantity, reason, outcome, sent: false);
                return;
            }
            // A sent line is voided in place with its full quantity: it stays on the order marked
            // Voided, and its ticket line is reduced by the whole quantity.
            if (string.IsNullOrWhiteSpace(reason.ReasonCode)) throw new BusinessException("Err.Reason.Required");
            var voidOutcome = core.Auth.Require(approval, "order.void_item");
            MarkVoided(line, reason, voidOutcome, tx.Now);
            await AfterVoidAsync(tx, order, line, line.Quantity, reason, voidOutcome);
        }, ct);

    /// <summary>
    /// Stamps who voided, who approved (null when nobody did) and when. The free-text reason takes
    /// priority over the reason code.
    /// </summary>
    private void MarkVoided(OrderItem line, VoidRequest reason, ApprovalOutcome? outcome, DateTime now)
    {
        line.Status = OrderLineStatus.Voided;
        line.VoidReason = string.IsNullOrWhiteSpace(reason.Reason) ? reason.ReasonCode : reason.Reason;
        line.VoidedBy = core.User.UserId;
        line.VoidAuthorizedBy = outcome?.ApproverId;
        line.VoidedAt = now;
        line.KitchenStatus = KitchenState.Cancelled;
    }

    /// <summary>
    /// Runs in a fixed order: reduce the ticket, cost any waste, write the journal event, then
    /// audit. All of it uses the caller's transaction. kitchenLineId defaults to the voided line's
    /// own Id.
    /// </summary>
    private async Task AfterVoidAsync(
        IDataTransaction tx, Order order, OrderItem voidedLine, decimal quantity,
        VoidRequest reason, ApprovalOutcome? outcome, Guid? kitchenLineId = null)
    {
        // The kitchen ticket line is reduced by the voided quantity.
        await kitchen.ReduceLineAsync(tx, order, kitchenLineId ?? voidedLine.Id, quantity, tx.Now);

        // Sent food already consumed ingredients. The policy says whether that is costed
        // out as waste.
        decimal wasteCost = 0;
        // Waste cost stays zero when the policy is off, and then nothing is appended to the audit
        // description.
        if (core.Pos.VoidedSentItemsAsWaste)
            wasteCost = await stock.WasteOrderLineAsync(tx, order, voidedLine, quantity, reason.ReasonCode);

        order.AddEvent("ItemVoided", tx.Now, core.User.UserId, core.User.Username,
            OrderNote.Of("Voided", OrderNote.Qty(quantity), LineName(voidedLine), voidedLine.VoidReason));
        await AuditVoidAsync(tx, order, voidedLine, quantity, reason, outcome, sent: true, wasteCost: wasteCost);
    }

    /// <summary>
    /// The value in the description is UnitTotal times quantity, rounded, so 2 × 7.50 reads "value
    /// 15.00". Unsent removals show "not sent" and carry no waste.
    /// </summary>
    private Task AuditVoidAsync(IDataTransaction tx, Order order, OrderItem line, decimal quantity,
        VoidRequest? reason, ApprovalOutcome? outcome, bool sent, decimal wasteCost = 0) =>
        core.Audit.WriteAsync(tx, new AuditEntry("ItemVoided")
        {
            EntityType = nameof(Order), EntityId = order.Id, EntityRef = order.Number,
            Description = $"{quantity:0.##} x {line.NameEn} ({(sent ? "sent to kitchen" : "not sent")}) value {core.Round(line.UnitTotal * quantity)}"
                          + (wasteCost > 0 ? $", waste cost {wasteCost}" : ""),
            Reason = reason == null ? null : (string.IsNullOrWhiteSpace(reason.Reason) ? reason.ReasonCode : reason.Reason),
            Approval = outcome,
        });

    /// <summary>
    /// Line-level discount. Discounts and overrides of price are the classic place to
    /// hide a theft, so they are capped per cashier and always written to the audit trail.
    /// </summary>
    public Task<Order> SetLineDiscountAsync(
        Guid orderId, Guid lineId, DiscountInfo? discount,
        ApprovalToken? approval = null, CancellationToken ct = default)
    {
        return MutateAsync(orderId, async (tx, order) =>
        {
            DemandEdit(order);
            var line = ActiveLine(order, lineId);
            // The base is the line's unit total times its quantity, rounded, before any discount.
            // An amount discount may not exceed this.
            var baseAmount = core.Round(line.UnitTotal * line.Quantity);
            // Authorization and validation happen before anything changes, so a refusal leaves the
            // line untouched.
            var outcome = AuthorizeDiscount(discount, baseAmount, approval);
            var before = line.Discount;
            line.Discount = Normalize(discount, outcome);
            Recalculate(order);
            await AuditDiscountAsync(tx, order, line, before, line.Discount, baseAmount, outcome);
        }, ct);
    }

    /// <summary>Whole-order discount.</summary>
    public Task<Order> SetOrderDiscountAsync(
        Guid orderId, DiscountInfo? discount, ApprovalToken? approval = null, CancellationToken ct = default) =>
        MutateAsync(orderId, async (tx, order) =>
        {
            DemandEdit(order);
            // Recalculating first makes GrossAmount and ItemDiscountAmount current. The order
            // discount then works on the sum after line discounts, and recalculating again applies
            // it.
            Recalculate(order);
            var baseAmount = order.ActiveItems.Sum(l => l.GrossAmount - l.ItemDiscountAmount);
            var outcome = AuthorizeDiscount(discount, baseAmount, approval);
            var before = order.Discount;
            order.Discount = Normalize(discount, outcome);
            Recalculate(order);
            await AuditDiscountAsync(tx, order, null, before, order.Discount, baseAmount, outcome);
        }, ct);

    private ApprovalOutcome? AuthorizeDiscount(DiscountInfo? discount, decimal baseAmount, ApprovalToken? approval)
    {
        // Removing a discount still needs the discount.apply right, or an approval for it.
        if (discount == null) return core.Auth.Require(approval, "discount.apply");
        // The value must be positive, a percentage can be at most 100, an amount can be at most
        // the base, and a reason code or text is required.
        if (discount.Value <= 0) throw new BusinessException("Err.Value.Positive");
        if (discount.Kind == DiscountKind.Percent && discount.Value > 100)
            throw new BusinessException("Err.Discount.Percent");
        if (discount.Kind == DiscountKind.Amount && discount.Value > baseAmount)
            throw new BusinessException("Err.Discount.TooLarge");
        if (string.IsNullOrWhiteSpace(discount.ReasonCode) && string.IsNullOrWhiteSpace(discount.Reason))
            throw new BusinessException("Err.Reason.Required");

        // A discount is large when the percentage worked out by OrderCalculator exceeds the user's
        // MaxDiscountPercent and the user lacks discount.override. For a user capped at 10, a
        // discount worked out at 15 percent then needs a discount.override approval, while 8 percent
        // needs only discount.apply.
        var percent = OrderCalculator.DiscountPercent(discount, baseAmount);
        var large = percent > core.User.MaxDiscountPercent && !core.Auth.Has("discount.override");
        return core.Auth.Require(approval, "discount.apply", large ? "discount.override" : null);
    }

    private DiscountInfo? Normalize(DiscountInfo? discount, ApprovalOutcome? outcome)
    {
        if (discount == null) return null;
        // Always builds a fresh object. Amount discounts use currency rounding, percentages are
        // rounded to two decimals, and the applier and any approver are stamped on it.
        return new DiscountInfo
        {
            Kind = discount.Kind,
            Value = discount.Kind == DiscountKind.Amount ? core.Round(discount.Value) : Math.Round(discount.Value, 2),
            ReasonCode = discount.ReasonCode,
            Reason = discount.Reason?.Trim(),
            AppliedBy = core.User.UserId,
            AuthorizedBy = outcome?.ApproverId,
            AuthorizedByName = outcome?.ApproverName,
        };
    }

    private async Task AuditDiscountAsync(IDataTransaction tx, Order order, OrderItem? line,
        DiscountInfo? before, DiscountInfo? after, decimal baseAmount, ApprovalOutcome? outcome)
    {
        // The audit action is LargeDiscount whenever an approval outcome exists or the percentage
        // exceeds the user's cap. Removals are audited as Discount with After set to "removed".
        var percent = after == null ? 0 : OrderCalculator.DiscountPercent(after, baseAmount);
        var large = after != null && (outcome != null || percent > core.User.MaxDiscountPercent);
        order.AddEvent("Discount", tx.Now, core.User.UserId, core.User.Username,
            line != null
                ? OrderNote.Of(after == null ? "LineDiscountRemoved" : "LineDiscount", line.LineNo.ToString(), LineName(line), after == null ? null : Describe(after))
                : OrderNote.Of(after == null ? "OrderDiscountRemoved" : "OrderDiscount", after == null ? null : Describe(after)));
        var target = line == null ? "order" : $"line {line.LineNo} {line.NameEn}";
        await core.Audit.WriteAsync(tx, new AuditEntry(large ? "LargeDiscount" : "Discount")
        {
            EntityType = nameof(Order), EntityId = order.Id, EntityRef = order.Number,
            Description = $"{target}: {percent:0.##}% of {baseAmount}",
            Before = before == null ? null : Describe(before),
            After = after == null ? "removed" : Describe(after),
            Reason = after?.Reason ?? after?.ReasonCode,
            Approval = outcome,
        });
    }

    /// <summary>
    /// Pairs the English and Arabic display names of the line for journal notes.
    /// </summary>
    private static string LineName(OrderItem line) => OrderNote.Name(line.DisplayName(false), line.DisplayName(true));

    /// <summary>
    /// Percent discounts read like "12.5% = 5.63" with the resulting amount. Amount discounts show
    /// just the value.
    /// </summary>
    private static string Describe(DiscountInfo d) =>
        d.Kind == DiscountKind.Percent ? $"{d.Value:0.##}% = {d.Amount}" : $"{d.Value}";

    /// <summary>Price override on a line — always recorded with who approved it.</summary>
    public Task<Order> OverridePriceAsync(
        Guid orderId, Guid lineId, decimal newUnitPrice, string reason,
        ApprovalToken? approval = null, CancellationToken ct = default)
    {
        // Price and reason are checked before loading the order. A zero price is allowed.
        if (newUnitPrice < 0) throw new BusinessException("Err.Value.Negative");
        if (string.IsNullOrWhiteSpace(reason)) throw new BusinessException("Err.Reason.Required");
        return MutateAsync(orderId, async (tx, order) =>
        {
            DemandEdit(order);
            var line = ActiveLine(order, lineId);
            // Price changes always go through the price.change approval check, whatever the POS
            // settings say.
            var outcome = core.Auth.Require(approval, "price.change");
            // OriginalPrice comes from OriginalUnitPrice, so repeated overrides still point back
            // to the first menu price and not to the previous override. The previous price feeds
            // the journal and audit.
            var original = line.OriginalUnitPrice;
            var before = line.UnitPrice;
            line.UnitPrice = core.Round(newUnitPrice);
            line.PriceOverride = new PriceOverrideInfo
            {
                OriginalPrice = original,
                NewPrice = line.UnitPrice,
                UserId = core.User.UserId,
                AuthorizedBy = outcome?.ApproverId,
                AuthorizedByName = outcome?.ApproverName,
                Reason = reason.Trim(),
                At = tx.Now,
            };
            order.AddEvent("PriceOverride", tx.Now, core.User.UserId, core.User.Username,
                OrderNote.Of("PriceOverride", LineName(line), OrderNote.Money(before), OrderNote.Money(line.UnitPrice)));
            await core.Audit.WriteAsync(tx, new AuditEntry("PriceOverride")
            {
                EntityType = nameof(Order), EntityId = order.Id, EntityRef = order.Number,
                Description = line.NameEn, Before = before.ToString(), After = line.UnitPrice.ToString(),
                Reason = reason.Trim(), Approval = outcome,
            });
        }, ct);
    }

    /// <summary>Type / guests / table / customer / delivery details on an open order.</summary>
    public Task<Order> SetDetailsAsync(Guid orderId, OrderDetails details, CancellationToken ct = default) =>
        MutateAsync(orderId, async (tx, order) =>
        {
            // The same edit rules as line changes apply. Each field below is applied only when the
            // request carries it.
            DemandEdit(order);
            // Type and table are linked: leaving dine-in releases the tables. Changing the
            // table on a dine-in order goes through TransferTableAsync, which lets the old
            // table go properly.
            if (details.Type != null && details.Type != order.Type)
            {
                // A type change is refused once any payment exists. Switching to dine-in requires
                // tables already on the order.
                if (!core.Pos.EnabledOrderTypes.Contains(details.Type.Value))
                    throw new BusinessException("Err.Order.TypeDisabled");
                if (order.PaidAmount > 0) throw new BusinessException("Err.Order.HasPayments");
                if (details.Type == OrderType.DineIn && order.TableIds.Count == 0)
                    throw new BusinessException("Err.Order.TableRequired");
                // Tables are released before the ID list is cleared, so leaving dine-in frees
                // them.
                if (order.Type == OrderType.DineIn && details.Type != OrderType.DineIn)
                    await ReleaseTablesAsync(tx, order, order.TableIds);
                order.Type = details.Type.Value;
                if (details.Type.Value != OrderType.DineIn)
                {
                    order.TableIds.Clear();
                    order.TableLabel = null;
                }
                // Service charge is reset from settings on every type change. The default delivery
                // fee is filled in only when the current fee is zero.
                order.ServiceChargePercent = details.Type.Value == OrderType.DineIn ? core.Pos.ServiceChargePercent : 0;
                if (details.Type.Value == OrderType.Delivery && order.DeliveryFee == 0)
                    order.DeliveryFee = core.Pos.DefaultDeliveryFee;
                order.AddEvent("Modified", tx.Now, core.User.UserId, core.User.Username,
                    OrderNote.Of("Value", OrderNote.Enum(details.Type.Value)));
            }
            if (details.Guests is { } guests)
            {
                // Guests are limited to 0 to 500, the same range as creation.
                if (guests < 0 || guests > 500) throw new BusinessException("Err.Order.Guests");
                order.Guests = guests;
            }
            if (details.Notes != null) order.Notes = string.IsNullOrWhiteSpace(details.Notes) ? null : details.Notes.Trim();
            // Priority is clamped into 0 to 2, so 5 becomes 2 and -1 becomes 0.
            if (details.Priority is { } p) order.Priority = Math.Clamp(p, 0, 2);
            // SetCustomer tells "clear the customer" (a null ID) apart from "leave it alone".
            if (details.SetCustomer)
            {
                if (details.CustomerId is { } cid) await ApplyCustomerAsync(tx, order, cid);
                else { order.CustomerId = null; order.CustomerName = order.CustomerPhone = null; }
            }
            // SetWaiter works the same way: a null WaiterId clears the waiter.
            if (details.SetWaiter)
            {
                var waiter = details.WaiterId == null ? null : await tx.GetRequiredAsync<GalreVik.Domain.Security.User>(details.WaiterId.Value);
                order.WaiterId = waiter?.Id;
                order.WaiterName = waiter?.FullName;
            }
            if (details.DeliveryFee is { } fee)
            {
                if (fee < 0) throw new BusinessException("Err.Value.Negative");
                order.DeliveryFee = core.Round(fee);
            }
            // Every detail change on a delivery order refreshes its delivery record, so customer
            // and fee edits reach the board.
            if (order.Type == OrderType.Delivery) await SyncDeliveryAsync(tx, order);
        }, ct);

    /// <summary>
    /// Keep the delivery board aligned with a delivery order. The delivery is created as
    /// soon as the order is marked Delivery so it shows up on the board immediately; the
    /// address is taken from the customer's default address when one is given.
    /// </summary>
    private async Task SyncDeliveryAsync(IDataTransaction tx, Order order)
    {
        // Loads any existing delivery and the customer. The customer's default address is used,
        // otherwise their first address, and there is no address without a customer.
        Delivery? delivery = order.DeliveryId is { } did ? await tx.GetAsync<Delivery>(did) : null;
        var customer = order.CustomerId is { } cid ? await tx.GetAsync<Customer>(cid) : null;
        var address = customer?.Addresses.FirstOrDefault(a => a.IsDefault)
                      ?? customer?.Addresses.FirstOrDefault();

        if (delivery == null)
        {
            // A new delivery starts its history with a New entry and links its Id back onto the
            // order.
            delivery = new Delivery
            {
                OrderId = order.Id, OrderNumber = order.Number, BusinessDate = order.BusinessDate,
                 History = [new OrderEvent { At = tx.Now, Type = DeliveryStatus.New.ToString(), UserId = core.User.UserId, UserName = core.User.Username }],
            };
            tx.Insert(delivery);
            order.DeliveryId = delivery.Id;
        }
        else tx.Update(delivery);

        delivery.CustomerId = customer?.Id;
        // Name and phone fall back from the customer record to the order's own snapshot, then to
        // empty text.
        delivery.CustomerName = customer?.Name ?? order.CustomerName ?? "";
        delivery.Phone = customer?.Phone ?? order.CustomerPhone ?? "";
        // The address is overwritten only when a customer is set or the current address is blank.
        // A customer without addresses keeps whatever address was already there.
        if (string.IsNullOrWhiteSpace(delivery.Address) || customer != null)
            delivery.Address = address?.Format(true) ?? delivery.Address;
        delivery.Fee = order.DeliveryFee;
    }

    /// <summary>
    /// Put an open order on hold (parked at the cashier's). Any user with "order.hold" may
    /// do this.
    /// </summary>
    public async Task<Order> HoldAsync(Guid orderId, CancellationToken ct = default)
    {
        // Only an Open order with at least one active line can be held. HeldAt drives the ordering in
        // GetHeldOrdersAsync.
        core.Auth.Demand("order.hold");
        return await MutateAsync(orderId, (tx, order) =>
        {
            if (order.Status != OrderStatus.Open) throw new BusinessException("Err.Order.NotOpen");
            if (!order.ActiveItems.Any()) throw new BusinessException("Err.Order.Empty");
            order.Status = OrderStatus.Held;
            order.HeldAt = tx.Now;
            order.AddEvent("Held", tx.Now, core.User.UserId, core.User.Username);
            return Task.CompletedTask;
        }, ct);
    }

    public async Task<Order> RecallAsync(Guid orderId, CancellationToken ct = default)
    {
        // Recall needs order.hold or order.edit. The order goes back to Open, and HeldAt is left
        // as it was.
        if (!core.Auth.Has("order.hold")) core.Auth.Demand("order.edit");
        return await MutateAsync(orderId, (tx, order) =>
        {
            if (order.Status != OrderStatus.Held) throw new BusinessException("Err.Order.NotHeld");
            order.Status = OrderStatus.Open;
            order.AddEvent("Recalled", tx.Now, core.User.UserId, core.User.Username);
            return Task.CompletedTask;
        }, ct);
    }

    
    
    /// <summary>
    /// Send order to kitchen.
    /// </summary>
    public async Task<KitchenResult> SendToKitchenAsync(Guid orderId, CancellationToken ct = default)
    {
        // Tickets are collected in a captured list because MutateAsync returns only the order.
        var tickets = new List<KitchenTicket>();
        var order = await MutateAsync(orderId, async (tx, order) =>
        {
            DemandEdit(order);
            tickets.AddRange(await SendUnsentAsync(tx, order));
            // The empty error is raised only when nothing was sent and no active line exists.
            // Sending an order whose lines are all already sent returns no tickets and no error.
            if (tickets.Count == 0 && !order.ActiveItems.Any())
                throw new BusinessException("Err.Order.Empty");
        }, ct);
        // KitchenChanged goes out only when new tickets were created. OrderChanged is already
        // published by MutateAsync.
        if (tickets.Count > 0)
            core.Events.Publish(new KitchenChanged(order.Id, order.Number, order.KitchenState));
        return new KitchenResult(order, tickets.Select(t => t.Id).ToList());
    }

    /// <summary>
    /// The one way unsent lines reach the kitchen — fire and submit both come here.
    /// </summary>
    internal async Task<List<KitchenTicket>> SendUnsentAsync(IDataTransaction tx, Order order)
    {
        // Only active unsent lines go. All of them share one new batch number, so batch 2 becomes
        // 3 for every line in this send.
        var lines = order.ActiveItems.Where(l => !l.IsSent).ToList();
        if (lines.Count == 0) return [];
        order.KitchenBatch++;
        foreach (var line in lines)
        {
            line.SentBatch = order.KitchenBatch;
            line.KitchenStatus = KitchenState.New;
        }
        var tickets = await kitchen.CreateTicketsAsync(tx, order, lines, order.KitchenBatch);
        // SentToKitchenAt keeps the first send time. Later batches leave it unchanged.
        order.SentToKitchenAt ??= tx.Now;
        order.AddEvent("SentToKitchen", tx.Now, core.User.UserId, core.User.Username,
            OrderNote.Of("KitchenBatch", order.KitchenBatch.ToString(), lines.Count.ToString()));
        // Callers pass their own transaction, so the tickets and the order's kitchen state commit
        // together with whatever else they change.
        await kitchen.SyncOrderAsync(tx, order.Id, order);
        return tickets;
    }

    /// <summary>
    /// Cancel (nothing sent yet) or void (already with the kitchen) an order. The sent
    /// branch is heavier: tickets voided, ingredients written off per the policy and the
    /// lines voided — all inside the same transaction.
    /// </summary>
    public async Task<KitchenResult> CancelAsync(Guid orderId, VoidRequest reason, ApprovalToken? approval = null, CancellationToken ct = default)
    {
        // The reason code is required before the order is even loaded.
        if (string.IsNullOrWhiteSpace(reason.ReasonCode)) throw new BusinessException("Err.Reason.Required");
        var tickets = new List<KitchenTicket>();
        // Totals are not recalculated for cancel, so the stored amounts keep their values from
        // before the cancel.
        var order = await MutateAsync(orderId, async (tx, order) =>
        {
            // Final orders cannot be cancelled here, and neither can orders with posted payments.
            if (order.IsFinal)
                throw new BusinessException("Err.Order.NotOpen");
            if (await tx.AnyAsync<Payment>(p => p.OrderId == order.Id && p.Status == PaymentStatus.Completed))
                throw new BusinessException("Err.Order.HasPayments");
            // Checks every line, voided ones included. An order with any line ever sent counts as
            // a void and needs order.cancel.approved; otherwise it is a cancel needing order.cancel.
            var sent = order.Items.Any(i => i.IsSent);
            var outcome = core.Auth.Require(approval, sent ? "order.cancel.approved" : "order.cancel");
            var text = string.IsNullOrWhiteSpace(reason.Reason) ? reason.ReasonCode : reason.Reason.Trim();
            if (sent)
            {
                // All of the order's tickets are cancelled, waste is costed for each active sent
                // line when policy says so, and then every active line, unsent ones included, is
                // marked voided.
                tickets.AddRange(await kitchen.CancelOrderTicketsAsync(tx, order, tx.Now));
                foreach (var line in order.ActiveItems.Where(l => l.IsSent).ToList())
                    if (core.Pos.VoidedSentItemsAsWaste)
                        await stock.WasteOrderLineAsync(tx, order, line, line.Quantity, reason.ReasonCode);
                foreach (var line in order.ActiveItems.ToList()) MarkVoided(line, reason, outcome, tx.Now);
            }
            order.Status = sent ? OrderStatus.Voided : OrderStatus.Cancelled;
            order.CancelledAt = tx.Now;
            order.CancelledBy = core.User.UserId;
            order.CancelReason = text;
            order.CancelAuthorizedBy = outcome?.ApproverId;
            order.KitchenState = sent ? KitchenState.Cancelled : KitchenState.NotSent;
            order.AddEvent(sent ? "Voided" : "Cancelled", tx.Now, core.User.UserId, core.User.Username, text);
            // Tables are freed unless another open order still holds them.
            await ReleaseTablesAsync(tx, order, order.TableIds);
            // A linked delivery is cancelled with a history note, unless it was already delivered.
            if (order.DeliveryId is { } did && await tx.GetAsync<Delivery>(did) is { } delivery
                && delivery.Status != DeliveryStatus.Delivered)
            {
                delivery.Status = DeliveryStatus.Cancelled;
                delivery.CancelledAt = tx.Now;
                delivery.History.Add(new OrderEvent { At = tx.Now, Type = DeliveryStatus.Cancelled.ToString(), UserId = core.User.UserId, UserName = core.User.Username, Note = text });
                tx.Update(delivery);
            }
            await core.Audit.WriteAsync(tx, new AuditEntry(sent ? "OrderVoided" : "OrderCancelled")
            {
                EntityType = nameof(Order), EntityId = order.Id, EntityRef = order.Number,
                Description = $"total {order.Total}, {order.ActiveItems.Count()} line(s)",
                Reason = text, Approval = outcome,
            });
        }, ct, recalculate: false);
        // Published for cancels and voids alike, so kitchen screens refresh either way.
        core.Events.Publish(new KitchenChanged(order.Id, order.Number, order.KitchenState));
        return new KitchenResult(order, tickets.Select(t => t.Id).ToList());
    }

    /// <summary>
    /// Remove an empty draft order that nobody ordered from (via "New").
    /// </summary>
    public async Task DiscardEmptyAsync(Guid orderId, CancellationToken ct = default)
    {
        await MutateAsync(orderId, async (tx, order) =>
        {
            // Only an Open order with no lines at all, voided lines included, and no payments qualifies.
            if (order.Status != OrderStatus.Open || order.Items.Count > 0 || order.PaidAmount > 0)
                throw new BusinessException("Err.Order.NotEmpty");
            // The creator may discard their own empty draft; discarding someone else's is
            // effectively a cancellation and needs the right.
            if (order.CashierId != core.User.UserId) core.Auth.Demand("order.cancel");
            // The discard is recorded as a cancellation with the reason "empty" rather than
            // deleting the order.
            order.Status = OrderStatus.Cancelled;
            order.CancelledAt = tx.Now;
            order.CancelledBy = core.User.UserId;
            order.CancelReason = "empty";
            order.AddEvent("Cancelled", tx.Now, core.User.UserId, core.User.Username,
                OrderNote.Of("EmptyOrder"));
            await ReleaseTablesAsync(tx, order, order.TableIds);
            // Any linked delivery is cancelled whatever its status, without a history entry.
            if (order.DeliveryId is { } did && await tx.GetAsync<Delivery>(did) is { } delivery)
            {
                delivery.Status = DeliveryStatus.Cancelled;
                delivery.CancelledAt = tx.Now;
                tx.Update(delivery);
            }
        }, ct, recalculate: false);
    }

    /// <summary>Move a dine-in order to another table.</summary>
    public async Task<Order> TransferTableAsync(Guid orderId, Guid newTableId, CancellationToken ct = default)
    {
        var moved = await MutateAsync(orderId, async (tx, order) =>
        {
            // A table the order already holds changes nothing. An order of another type takes the
            // table here before SetDetailsAsync makes it dine-in.
            DemandEdit(order);
            if (order.TableIds.Contains(newTableId)) return;
            // The new table must be active, in service and free of other open orders.
            var table = await tx.GetRequiredAsync<DiningTable>(newTableId);
            if (!table.IsActive || table.Status == TableStatus.OutOfService)
                throw new BusinessException("Err.Table.OutOfService", table.Name);
            if (await TableService.HasOpenOrderAsync(tx, newTableId))
                throw new BusinessException("Err.Table.HasOrder");

            var oldLabel = order.TableLabel;
            // Every current table is replaced by the single new one, so a combined "T1 + T2" order
            // moves wholly to the new table and both old tables are released.
            var oldIds = order.TableIds.ToList();
            order.TableIds = [table.Id];
            order.TableLabel = table.Name;
            await ReleaseTablesAsync(tx, order, oldIds, excludeOrder: true);
            // The new table is marked Occupied with its reservation cleared.
            table.Status = TableStatus.Occupied;
            table.StatusChangedAt = tx.Now;
            table.ReservedFor = null;
            table.ReservedAt = null;
            tx.Update(table);
            order.AddEvent("TableChanged", tx.Now, core.User.UserId, core.User.Username, oldLabel + " → " + table.Name);
            // Tickets are relabelled so kitchen screens and reprints show the new table.
            await RelabelTicketsAsync(tx, order);
            await core.Audit.WriteAsync(tx, new AuditEntry("TableTransfer")
            {
                EntityType = nameof(Order), EntityId = order.Id, EntityRef = order.Number,
                Before = oldLabel, After = table.Name,
            });
        }, ct);
        // TablesChanged is also covered by MutateAsync's publish. This call makes sure it goes out
        // even if the order has no tables left.
        core.Events.Publish(new TablesChanged());
        return moved;
    }

    /// <summary>
    /// Kitchen tickets carry a snapshot of the table label — refresh them so the screen
    /// and the printed copies agree with the order after a table move.
    /// </summary>
    private static async Task RelabelTicketsAsync(IDataTransaction tx, Order order)
    {
        // Every ticket of the order is relabelled, whatever its kitchen state.
        foreach (var ticket in await tx.QueryAsync<KitchenTicket>(t => t.OrderId == order.Id))
        {
            ticket.TableLabel = order.TableLabel;
            tx.Update(ticket);
        }
    }

    /// <summary>
    /// Move all lines of the source order into the target order, cancel the source.
    /// </summary>
    public async Task<Order> MergeAsync(Guid targetOrderId, Guid sourceOrderId, CancellationToken ct = default)
    {
        // An order cannot be merged into itself. Merge needs order.edit, and DemandEdit is not
        // used here.
        if (targetOrderId == sourceOrderId) throw new BusinessException("Err.Order.MergeSame");
        core.Auth.Demand("order.edit");
        var merged = await MutateAsync(targetOrderId, async (tx, target) =>
        {
            // The source is loaded inside the target's transaction, so both orders change
            // atomically. Both must be Open or Held with nothing paid.
            var source = await tx.GetRequiredAsync<Order>(sourceOrderId);
            foreach (var o in new[] { target, source })
            {
                if (!(o.Status is OrderStatus.Open or OrderStatus.Held)) throw new BusinessException("Err.Order.NotOpen");
                if (o.PaidAmount > 0) throw new BusinessException("Err.Order.HasPayments");
            }
            // Source lines are renumbered after the target's highest number, so with target lines
            // up to 4 and three source lines they become 5, 6 and 7. The line objects keep their
            // Ids, so ticket lines still match them.
            var nextLine = (target.Items.Count == 0 ? 1 : target.Items.Max(i => i.LineNo) + 1);
            foreach (var line in source.Items)
            {
                line.LineNo = nextLine++;
                target.Items.Add(line);
            }
            // The higher batch counter is kept, so the next send never reuses a batch number from
            // either order.
            target.KitchenBatch = Math.Max(target.KitchenBatch, source.KitchenBatch);
            // Tables are combined without duplicates, and the label is rebuilt from current table
            // names. A table that cannot be found shows as "?".
            foreach (var id in source.TableIds.Where(id => !target.TableIds.Contains(id))) target.TableIds.Add(id);
            if (target.TableIds.Count > 0)
            {
                var names = new List<string>();
                foreach (var id in target.TableIds)
                {
                    var t = await tx.GetAsync<DiningTable>(id);
                    names.Add(t?.Name ?? "?");
                }
                target.TableLabel = string.Join(" + ", names);
            }
            // Guests are added up. Non-blank notes are joined with " | ".
            target.Guests += source.Guests;
            target.Notes = string.Join(" | ", new[] { target.Notes, source.Notes }.Where(n => !string.IsNullOrWhiteSpace(n)));
            target.AddEvent("Merged", tx.Now, core.User.UserId, core.User.Username, "+ " + source.Number);

            // The source is emptied, cancelled with a pointer to the target and recalculated to
            // zero. It is updated explicitly because MutateAsync saves only the target.
            source.Items.Clear();
            source.TableIds.Clear();
            source.Status = OrderStatus.Cancelled;
            source.CancelledAt = tx.Now;
            source.CancelledBy = core.User.UserId;
            source.CancelReason = "merged into " + target.Number;
            source.AddEvent("Merged", tx.Now, core.User.UserId, core.User.Username, "→ " + target.Number);
            Recalculate(source);
            tx.Update(source);

            // Sent lines leave tickets on the source order. Move them onto the target and
            // relabel, so the kitchen screen follows the merged food and prints the right
            // table.
            await KitchenService.ReassignTicketsAsync(tx, source, target);
            await RelabelTicketsAsync(tx, target);

            // Every table on the merged order is marked Occupied, since the source's tables now
            // belong to the target.
            foreach (var id in target.TableIds)
            {
                var t = await tx.GetRequiredAsync<DiningTable>(id);
                t.Status = TableStatus.Occupied;
                tx.Update(t);
            }
            // Kitchen state is recomputed because the target may have gained sent lines.
            await kitchen.SyncOrderAsync(tx, target.Id, target);
            await core.Audit.WriteAsync(tx, new AuditEntry("TableMerge")
            {
                EntityType = nameof(Order), EntityId = target.Id, EntityRef = target.Number,
                Description = source.Number + " merged into " + target.Number,
            });
        }, ct);
        core.Events.Publish(new TablesChanged());
        return merged;
    }

    /// <summary>
    /// Split selected lines (and modifiers) into a new order on the same table. The rest
    /// stays on the original order.
    /// </summary>
    public async Task<(Order Source, Order New)> SplitAsync(
        Guid orderId, IReadOnlyDictionary<Guid, decimal> lineQuantities, CancellationToken ct = default)
    {
        // Each entry maps a line Id to the quantity moved out. There must be at least one entry,
        // and every quantity must be positive.
        core.Auth.Demand("order.edit");
        if (lineQuantities.Count == 0 || lineQuantities.Values.Any(q => q <= 0))
            throw new BusinessException("Err.Order.Quantity");
        Order? created = null;
        var source = await MutateAsync(orderId, async (tx, order) =>
        {
            // The source must be Open or Held with nothing paid.
            if (!(order.Status is OrderStatus.Open or OrderStatus.Held)) throw new BusinessException("Err.Order.NotOpen");
            if (order.PaidAmount > 0) throw new BusinessException("Err.Order.HasPayments");
            var businessDate = core.BusinessDate(tx.Now);
            // The new order takes fresh order and queue numbers and copies tables, waiter, shift,
            // service charge and batch counter from the source. Its cashier is the current user
            // and it starts with zero guests.
            var target = new Order
            {
                Number = await core.Numbers.NextAsync(tx, "order"),
                QueueNumber = (int)await core.Numbers.NextValueAsync(tx, $"queue:{businessDate:yyyyMMdd}"),
                BusinessDate = businessDate,
                Type = order.Type,
                TableIds = [.. order.TableIds],
                TableLabel = order.TableLabel,
                WaiterId = order.WaiterId,
                WaiterName = order.WaiterName,
                CashierId = core.User.UserId,
                CashierName = core.User.FullName,
                ShiftId = order.ShiftId,
                ServiceChargePercent = order.ServiceChargePercent,
                KitchenBatch = order.KitchenBatch,
                SplitFromOrderId = order.Id,
                Guests = 0,
                // The lines inherit the source's send moment that drives the elapsed indicator.
                SentToKitchenAt = order.SentToKitchenAt,
            };
            var next = 1;
            // Target line numbers start at 1 in dictionary order. A full quantity moves the line
            // with its Id kept, so its ticket line still matches. A partial quantity moves a deep
            // copy with a new Id and reduces the original, so 5 with 2 moved leaves 3 on the
            // source.
            foreach (var (lineId, qty) in lineQuantities)
            {
                var line = ActiveLine(order, lineId);
                // Asking for more than the line holds is refused.
                if (qty > line.Quantity) throw new BusinessException("Err.Order.Quantity");
                var tail = Json.Clone(line);
                tail.Id = qty == line.Quantity ? line.Id : Guid.NewGuid();
                tail.LineNo = next++;
                tail.Quantity = qty;
                if (qty == line.Quantity) order.Items.Remove(line);
                else line.Quantity -= qty;
                target.Items.Add(tail);
            }
            // The source must keep at least one active line. Splitting everything away is refused.
            if (!order.ActiveItems.Any()) throw new BusinessException("Err.Order.SplitAll");
            // Fixed-amount line discounts are dropped on both orders, while percentage discounts
            // stay as they are.
            foreach (var line in target.Items.Concat(order.Items))
                if (line.Discount?.Kind == DiscountKind.Amount) line.Discount = null; // re-judged in the new total
            target.AddEvent("Split", tx.Now, core.User.UserId, core.User.Username, OrderNote.Of("SplitFrom", order.Number));
            order.AddEvent("Split", tx.Now, core.User.UserId, core.User.Username, "→ " + target.Number);

            // The new order is recalculated and inserted here. The source is recalculated and
            // saved by MutateAsync afterwards.
            Recalculate(target);
            tx.Insert(target);
            await core.Audit.WriteAsync(tx, new AuditEntry("OrderSplit")
            {
                EntityType = nameof(Order), EntityId = order.Id, EntityRef = order.Number,
                Description = "split into " + target.Number,
            });
            // Captured for the caller because MutateAsync returns only the source.
            created = target;
        }, ct);
        Publish(created!, tablesChanged: true);
        return (source, created!);
    }

    /// <summary>
    /// A table is freed only when no other Open or Held order lists it. Only Occupied tables move
    /// to Available. Missing tables and tables in other states are skipped, and ToList takes a
    /// snapshot of the IDs before the loop.
    /// </summary>
    private async Task ReleaseTablesAsync(IDataTransaction tx, Order order, IEnumerable<Guid> tableIds, bool excludeOrder = false)
    {
        foreach (var tableId in tableIds.ToList())
        {
            var stillBusy = await tx.AnyAsync<Order>(o => o.Id != order.Id && o.TableIds.Contains(tableId)
                && (o.Status == OrderStatus.Open || o.Status == OrderStatus.Held));
            if (stillBusy) continue;
            var table = await tx.GetAsync<DiningTable>(tableId);
            if (table is null || table.Status != TableStatus.Occupied) continue;
            table.Status = TableStatus.Available;
            table.StatusChangedAt = tx.Now;
            tx.Update(table);
        }
    }

    private void DemandEdit(Order order)
    {
        // A non-editable order is refused, with a Paid-specific message when it is fully paid.
        if (!order.IsEditable)
            throw new BusinessException(order.PaymentState == PaymentState.Paid ? "Err.Order.Paid" : "Err.Order.NotOpen");
        // Edit rights, or cashier rights while the order is still being taken.
        if (core.Auth.Has("order.edit")) return;
        // Without order.edit, a user holding order.create may still edit orders where they are the
        // cashier.
        if (core.Auth.Has("order.create") && order.CashierId == core.User.UserId) return;
        core.Auth.Demand("order.edit");
    }

    /// <summary>
    /// Only active lines are found, so a voided line's Id raises NotFound.
    /// </summary>
    private static OrderItem ActiveLine(Order order, Guid lineId) =>
        order.Items.FirstOrDefault(i => i.Id == lineId && i.Status == OrderLineStatus.Active)
        ?? throw new NotFoundException(nameof(OrderItem));

    /// <summary>
    /// Pricing rules are read from settings on every call.
    /// </summary>
    private void Recalculate(Order order) => OrderCalculator.Recalculate(order, core.Settings.PricingRules());

    // ---- transaction helpers ----

    private async Task<Order> MutateAsync(Guid orderId,
        Func<IDataTransaction, Order, Task> change, CancellationToken ct, bool recalculate = true)
    {
        // The change may throw at any point, and the whole transaction is then discarded,
        // including ticket, stock and audit writes.
        var result = await core.Store.TransactAsync(async tx =>
        {
            var order = await tx.GetRequiredAsync<Order>(orderId);
            await change(tx, order);
            if (recalculate) Recalculate(order);
            // Rejects any edit that would leave a not-fully-paid order with a total below what was
            // paid. With 50 paid, a change bringing the total to 40 fails.
            if (order.PaidAmount > order.Total && order.PaymentState != PaymentState.Paid)
                throw new BusinessException("Err.Order.BelowPaid");
            tx.Update(order);
            return order;
        }, ct);
        // Events are published only after the transaction has returned.
        Publish(result);
        return result;
    }

    private void Publish(Order order, bool tablesChanged = false)
    {
        core.Events.Publish(new OrderChanged(order.Id, order.Number));
        // OrderChanged always goes out. TablesChanged goes out when the caller asks for it or the
        // order holds tables.
        if (tablesChanged || order.TableIds.Count > 0) core.Events.Publish(new TablesChanged());
    }
}
