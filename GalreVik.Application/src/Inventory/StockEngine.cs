/*
 * Posts signed stock movements against inventory items and derives the ingredient draw and cost of
 * sold, refunded and wasted order lines. Every movement goes through PostAsync, which checks
 * availability, updates the moving average cost, moves the balance, maintains expiry lots and
 * records an InventoryTransaction. The sale, refund and waste methods first expand each order line
 * into per-unit ingredient quantities with IngredientsForAsync, then post one movement per
 * ingredient. They all share the open IDataTransaction the caller passes in, so their changes are
 * committed or lost together.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Application.Common;
using GalreVik.Domain.Common;
using GalreVik.Domain.Inventory;
using GalreVik.Domain.Menu;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Payments;

namespace GalreVik.Application.Inventory;

/// <summary>
/// Changes an inventory item's quantity and records every change.
///
/// Responsibility split:
///   • <see cref="InventoryItem.Quantity"/>   — the running balance.
///   • <see cref="InventoryTransaction"/>     — the record of every change, carrying a snapshot
///     of the cost at that moment and the balance after it.
///   • <see cref="StockLot"/>                 — filled only for items that track expiry; lots
///     are consumed earliest expiry first.
///   • Cost on <see cref="InventoryItem"/>    — AverageCost / LastPurchaseCost move here.
///
/// The caller passes the quantity SIGNED: positive adds, negative removes. A sale, a refund,
/// a waste line and an opening balance are all just different sign + type combinations.
/// </summary>
public sealed class StockEngine : IStockEngine
{
    /// <summary>
    /// Supplies the current session, POS settings, document numbering, the signed-in user,
    /// business-date mapping and rounding.
    /// </summary>
    private readonly ServiceCore _core;

    public StockEngine(ServiceCore core)
    {
        _core = core;
    }

    /// <summary>Post one movement: load the item, validate availability, update cost, balance and lots, and record the transaction.</summary>
    public async Task<InventoryTransaction> PostAsync(
        IDataTransaction tx,
        Guid itemId,
        StockMovementType type,
        decimal quantity,
        decimal? unitCost,
        StockReference reference,
        DateOnly? expiry = null,
        string? batchNo = null,
        bool enforceAvailability = false,
        bool allowShortfall = false)
    {
        // Zero is rejected because the sign is what carries the direction, so a zero movement has
        // no meaning.
        if (quantity == 0) throw new BusinessException("Err.Value.Positive");

        var item = await tx.GetRequiredAsync<InventoryItem>(itemId);
        var session = _core.Session.Current;

        // Rejects only a removal that would push the balance below zero. For example, a balance of
        // 3 with quantity -5 gives -2, which throws when the caller enforces availability or the
        // POS setting forbids negative stock, unless the caller allows a shortfall.
        if (quantity < 0 && item.Quantity + quantity < 0 && !allowShortfall && (enforceAvailability || !_core.Pos.AllowNegativeStock))
        {
            throw new BusinessException("Err.Stock.Insufficient", item.NameEn.Length > 0 ? item.NameEn : item.NameAr, item.Quantity, item.UnitCode);
        }

        // The cost snapshot on the transaction is the given unit cost, or else the item's average
        // as it stands before this movement.
        var cost = unitCost ?? item.AverageCost;

        // Only inbound movements of these four types with a known non-negative cost move the
        // average. Sales, returns and waste post at the current average without changing it.
        if (quantity > 0 && unitCost is >= 0
            && type is StockMovementType.Purchase or StockMovementType.OpeningBalance or StockMovementType.Return or StockMovementType.Adjustment)
        {
            // A negative balance counts as zero, so stock owed does not weigh on the new average.
            // Example: 10 on hand at 2.00 plus 5 received at 3.20 gives (20 + 16) / 15 = 2.4,
            // while a balance of -4 makes the average simply 3.20.
            var position = Math.Max(0, item.Quantity);
            item.AverageCost = position + quantity == 0 ? unitCost.Value : Math.Round((position * item.AverageCost + quantity * unitCost.Value) / (position + quantity), 6);
            if (type == StockMovementType.Purchase) item.LastPurchaseCost = unitCost.Value;
        }

        // The balance changes only after the cost update, because the average needs the position
        // before this movement.
        item.Quantity += quantity;
        tx.Update(item);

        // Lots exist only for items that track expiry. Receipts open a new lot tied to the
        // reference, and removals draw down existing lots.
        if (item.TrackExpiry)
        {
            if (quantity > 0)
            {
                tx.Insert(new StockLot { ItemId = item.Id, QuantityReceived = quantity, QuantityRemaining = quantity, ExpiryDate = expiry, BatchNo = batchNo, ReceivedAt = tx.Now, SourceId = reference.Id });
            }
            else
            {
                await ConsumeLotsAsync(tx, item.Id, -quantity);
            }
        }

        // Records the signed quantity, the cost snapshot and the balance after the change, so the
        // history can be read without recomputing.
        var trx = new InventoryTransaction
        {
            ItemId = item.Id,
            ItemName = item.NameEn.Length > 0 ? item.NameEn : item.NameAr,
            Type = type,
            Quantity = quantity,
            UnitCost = cost,
            BalanceAfter = item.Quantity,
            ReferenceType = reference.Type,
            ReferenceId = reference.Id,
            ReferenceNumber = reference.Number,
            Reason = reference.Reason,
            UserId = session?.UserId,
            UserName = session?.Username,
            BusinessDate = _core.BusinessDate(tx.Now),
            ExpiryDate = expiry,
            BatchNo = batchNo
        };
        tx.Insert(trx);
        return trx;
    }

    /// <summary>Draw a quantity from an item's open lots, earliest expiry first, then oldest received.</summary>
    private static async Task ConsumeLotsAsync(IDataTransaction tx, Guid itemId, decimal quantity)
    {
        // Loads only lots that still hold stock for this item.
        var lots = await tx.QueryAsync<StockLot>(l => l.ItemId == itemId && l.QuantityRemaining > 0);
        // Lots with no expiry sort last through DateOnly.MaxValue, and ties go to the earliest
        // received. Example: to draw 7 from lot A (5, sooner expiry) and lot B (4), A falls to 0
        // and B to 2. Any quantity beyond the open lots is not assigned to a lot.
        foreach (var lot in lots.OrderBy(l => l.ExpiryDate ?? DateOnly.MaxValue).ThenBy(l => l.ReceivedAt).ToList())
        {
            if (quantity <= 0) break;
            var taken = Math.Min(lot.QuantityRemaining, quantity);
            lot.QuantityRemaining -= taken;
            quantity -= taken;
            tx.Update(lot);
        }
    }

    /// <summary>
    /// What a sale of this (size, modifiers) draws from stock, per ONE unit of it, in each
    /// ingredient's own stock unit.
    ///
    /// The variant's own recipe is used when there is one, otherwise the item's base recipe.
    /// </summary>
    public async Task<Dictionary<Guid, decimal>> IngredientsForAsync(
        IDataTransaction tx,
        Guid menuItemId,
        Guid? variantId,
        IEnumerable<(Guid GroupId, Guid OptionId, decimal Quantity)> modifiers)
    {
        var converter = await ConverterAsync(tx);
        var recipes = await tx.QueryAsync<Recipe>(r => r.MenuItemId == menuItemId);
        // The variant's recipe is chosen only when a variant is given and has one; otherwise the
        // base recipe with no variant is used. If neither exists, only modifiers contribute.
        var recipe = recipes.FirstOrDefault(r => r.VariantId == variantId && variantId is not null) ?? recipes.FirstOrDefault(r => r.VariantId is null);

        var items = new Dictionary<Guid, InventoryItem>();
        var result = new Dictionary<Guid, decimal>();

        // Caches each inventory item across the recipe and modifier lookups and skips ingredients
        // whose item is missing. It converts the ingredient into the item's stock unit, scales it
        // by the factor and adds it to any amount already gathered for that item.
        async Task Add(RecipeIngredient ingredient, decimal factor)
        {
            if (!items.TryGetValue(ingredient.InventoryItemId, out var item))
            {
                items[ingredient.InventoryItemId] = item = await tx.GetAsync<InventoryItem>(ingredient.InventoryItemId);
            }
            if (item is null) return;
            var inStockUnit = converter.ToStockUnit(ingredient.Quantity, ingredient.UnitCode, item) * factor;
            result[item.Id] = result.GetValueOrDefault(item.Id) + inStockUnit;
        }

        if (recipe is not null) foreach (var ingredient in recipe.Ingredients) await Add(ingredient, 1m);

        // A chosen modifier option carries its own recipe — sized by how much of that topping
        // this unit actually has, not just "one".
        var groups = new Dictionary<Guid, ModifierGroup>();
        // Each group is loaded once. Unknown groups or options are skipped, and the modifier's
        // quantity scales its ingredients, so a topping at quantity 2 draws twice its recipe.
        foreach (var (groupId, optionId, quantity) in modifiers)
        {
            if (!groups.TryGetValue(groupId, out var group)) groups[groupId] = group = await tx.GetAsync<ModifierGroup>(groupId);
            var option = group?.Options.FirstOrDefault(o => o.Id == optionId);
            if (option is null) continue;
            foreach (var ingredient in option.Ingredients) await Add(ingredient, quantity);
        }

        return result;
    }

    private Task<Dictionary<Guid, decimal>> IngredientsForLineAsync(IDataTransaction tx, OrderItem line) =>
        IngredientsForAsync(tx, line.MenuItemId, line.VariantId, line.Modifiers.Select(m => (m.GroupId, m.OptionId, m.Quantity)));

    /// <summary>
    /// Cost a sale's lines from their ingredients and, when the setting says stock moves at
    /// payment, deduct those ingredients. Runs once per order.
    /// </summary>
    public async Task DeductSaleAsync(IDataTransaction tx, Order order)
    {
        // The flag makes a repeated call a no-op, so an order is never costed or deducted twice.
        if (order.StockDeducted) return;

        var reference = new StockReference("Order", order.Id, order.Number);
        var totals = new Dictionary<Guid, decimal>();
        // Example: one unit using 0.2 kg at 5.00 and 0.1 kg at 10.00 costs 2.00, and a line
        // quantity of 3 adds 0.6 and 0.3 to the order totals.
        foreach (var line in order.ActiveItems)
        {
            var perUnit = await IngredientsForLineAsync(tx, line);
            if (perUnit.Count == 0) continue;

            var unitCost = 0m;
            foreach (var (itemId, qty) in perUnit)
            {
                var item = await tx.GetAsync<InventoryItem>(itemId);
                unitCost += qty * (item?.AverageCost ?? 0);
                totals[itemId] = totals.GetValueOrDefault(itemId) + qty * line.Quantity;
            }
            line.UnitCost = Math.Round(unitCost, 6);
        }

        // Lines are costed whatever the setting, but stock moves only when deduction at payment is
        // on. The order is marked deducted in both cases.
        if (_core.Pos.DeductStockOnPayment)
        {
            foreach (var (itemId, quantity) in totals.Where(t => t.Value > 0))
            {
                var item = await tx.GetRequiredAsync<InventoryItem>(itemId);
                // Every item type posts as a recipe consumption.
                // With no unit cost, the movement posts at the item's current average.
                // Availability is not enforced, so the negative-stock setting alone decides
                // whether a shortfall throws.
                await PostAsync(tx, itemId, StockMovementType.RecipeConsumption, -Math.Round(quantity, 6), null, reference);
            }
        }

        order.StockDeducted = true;
    }

    /// <summary>Put the ingredients of refunded lines back into stock when the refund returns them.</summary>
    public async Task ReturnRefundAsync(IDataTransaction tx, Order order, Refund refund)
    {
        // Stock is put back only when this refund returns goods, the order's stock was deducted
        // and the deduction setting is on.
        if (!refund.ReturnedToStock || !order.StockDeducted || !_core.Pos.DeductStockOnPayment) return;

        var reference = new StockReference("Refund", refund.Id, refund.Number, refund.Reason);
        var totals = new Dictionary<Guid, decimal>();
        foreach (var refundLine in refund.Lines)
        {
            // Refund lines are matched to the order's items by id, and lines with no matching item
            // are skipped.
            var line = order.Items.FirstOrDefault(i => i.Id == refundLine.OrderItemId);
            if (line is null) continue;
            foreach (var (itemId, qty) in await IngredientsForLineAsync(tx, line))
            {
                totals[itemId] = totals.GetValueOrDefault(itemId) + qty * refundLine.Quantity;
            }
        }

        foreach (var (itemId, quantity) in totals.Where(t => t.Value > 0))
        {
            // Return is not one of the types that move the average, so returned stock comes back
            // at the current average cost.
            await PostAsync(tx, itemId, StockMovementType.Return, Math.Round(quantity, 6), null, reference);
        }
    }

    /// <summary>Write off the ingredients of an order line as waste and return the estimated cost.</summary>
    public async Task<decimal> WasteOrderLineAsync(IDataTransaction tx, Order order, OrderItem line, decimal quantity, string reasonCode)
    {
        // A line with no ingredients creates no waste record and reports zero cost.
        var perUnit = await IngredientsForLineAsync(tx, line);
        if (perUnit.Count == 0) return 0;

        var number = await _core.Numbers.NextAsync(tx, "waste");
        var waste = new WasteRecord
        {
            Number = number,
            Source = WasteSource.MenuItem,
            SourceItemId = line.MenuItemId,
            VariantId = line.VariantId,
            ItemName = line.DisplayName(false),
            Quantity = quantity,
            UnitCode = "PCS",
            ReasonCode = reasonCode,
            Notes = order.Number,
            EmployeeId = _core.User.UserId,
            EmployeeName = _core.User.FullName,
            BusinessDate = _core.BusinessDate(tx.Now),
            OrderId = order.Id,
        };

        var cost = 0m;
        var reference = new StockReference("Waste", waste.Id, number, reasonCode);
        foreach (var (itemId, perUnitQty) in perUnit)
        {
            // Each ingredient is written off at its per-unit quantity times the wasted quantity.
            // The cost is the posted quantity times that transaction's unit cost snapshot, so 0.25
            // per unit with 2 wasted posts -0.5 and adds 0.5 times the average.
            var trx = await PostAsync(tx, itemId, StockMovementType.Waste, -Math.Round(perUnitQty * quantity, 6), null, reference);
            cost += (-trx.Quantity) * trx.UnitCost;
        }

        // The summed cost is rounded by the core's rounding rule before it is stored and returned.
        waste.EstimatedCost = _core.Round(cost);
        tx.Insert(waste);
        return waste.EstimatedCost;
    }

    /// <summary>Builds a unit converter from the current units of measure.</summary>
    public async Task<UnitConverter> ConverterAsync(IDataTransaction tx)
    {
        // A fresh converter is built from every unit of measure on each call, including once per
        // IngredientsForAsync.
        return new UnitConverter(await tx.QueryAsync<UnitOfMeasure>());
    }
}
