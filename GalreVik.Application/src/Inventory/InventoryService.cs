/*
 * Validates and saves inventory items and units of measure, and turns stock counts, manual
 * entries, transfers and waste into movements posted through the stock engine, one store
 * transaction per call. Each writing method first demands a permission. It then builds a numbered
 * document, posts one movement per line under a shared StockReference, inserts the document and
 * writes an audit entry inside the same transaction. Only after the transaction returns does it
 * publish StockChanged. Manual entries and transfers share MoveAsync, which converts each line
 * into the item's stock unit before posting; read methods filter in the store and sort in memory.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Application.Audit;
using GalreVik.Application.Common;
using GalreVik.Domain.Common;
using GalreVik.Domain.Inventory;
using GalreVik.Domain.Menu;

namespace GalreVik.Application.Inventory;

public sealed class InventoryService : IInventoryService
{
    /// <summary>
    /// Supplies authorisation, the store, auditing, document numbering, events, the clock,
    /// business-date and rounding helpers used throughout.
    /// </summary>
    private readonly ServiceCore core;
    /// <summary>
    /// Every quantity change here goes through this engine; saving an item never writes a new
    /// quantity directly.
    /// </summary>
    private readonly IStockEngine stock;

    public InventoryService(ServiceCore core, IStockEngine engine)
    {
        this.core = core;
        stock = engine;
    }

    /// <summary>
    /// Either permission is enough; only when neither is held is Demand called, so the refusal
    /// names inventory.view.
    /// </summary>
    private void DemandView()
    {
        if (!core.Auth.Has("inventory.view") && !core.Auth.Has("inventory.manage"))
        {
            core.Auth.Demand("inventory.view");
        }
    }

    public async Task<List<InventoryItem>> GetItemsAsync(bool includeInactive = true, CancellationToken ct = default)
    {
        // Recipe costing, purchasing, receiving and waste recording read the
        // catalogue themselves; the stock screens hold inventory.view.
        if (!core.Auth.Has("recipes.manage") && !core.Auth.Has("purchasing.view")
            && !core.Auth.Has("purchase.receive") && !core.Auth.Has("waste.record"))
        {
            DemandView();
        }

        // With includeInactive true the predicate holds for every row; with false only active
        // items return, and sorting by English name happens after the query.
        var items = await core.Store.QueryAsync<InventoryItem>(i => includeInactive || i.IsActive, ct);
        return items.OrderBy(i => i.NameEn).ToList();
    }

    public async Task<InventoryItem> SaveItemAsync(InventoryItem item, decimal openingQuantity = 0, CancellationToken ct = default)
    {
        core.Auth.Demand("inventory.manage");

        // Either name alone is enough; only both blank is rejected.
        if (string.IsNullOrWhiteSpace(item.NameEn) && string.IsNullOrWhiteSpace(item.NameAr))
        {
            throw new BusinessException("Err.Required", "Name");
        }

        if (string.IsNullOrWhiteSpace(item.Sku))
        {
            throw new BusinessException("Err.Required", "SKU");
        }

        // MaxQuantity is nullable, and a null maximum does not match the negative pattern, so an
        // unset maximum passes.
        if (item.MinQuantity < 0 || item.MaxQuantity is < 0 || item.AverageCost < 0 || openingQuantity < 0)
        {
            throw new BusinessException("Err.Value.Negative");
        }

        // A null or zero maximum skips this check; e.g. min 10 with max 5 fails, min 10 with max 0
        // passes.
        if (item.MaxQuantity is > 0 and var max && max < item.MinQuantity)
        {
            throw new BusinessException("Err.Inventory.MinMax");
        }

        item.Sku = item.Sku.Trim();
        // A blank barcode is stored as null, which the uniqueness check below skips, so any number
        // of items may have no barcode.
        item.Barcode = string.IsNullOrWhiteSpace(item.Barcode) ? null : item.Barcode.Trim();
        // Pack units with a blank unit code are dropped before the factor check; every remaining
        // factor must be strictly positive.
        item.PackUnits = item.PackUnits.Where(p => !string.IsNullOrWhiteSpace(p.UnitCode)).ToList();
        if (item.PackUnits.Any(p => p.Factor <= 0))
        {
            throw new BusinessException("Err.Value.Positive");
        }

        await core.Store.TransactAsync(async tx =>
        {
            // The SKU comparison ignores case, and excluding the item's own Id lets an update keep
            // its SKU.
            if (await tx.AnyAsync<InventoryItem>(i => i.Id != item.Id && i.Sku.ToLower() == item.Sku.ToLower()))
            {
                throw new BusinessException("Err.Inventory.DuplicateSku", item.Sku);
            }

            if (item.Barcode != null && await tx.AnyAsync<InventoryItem>(i =>
                    i.Id != item.Id && i.Barcode != null && i.Barcode.ToLower() == item.Barcode.ToLower()))
            {
                throw new BusinessException("Err.Inventory.DuplicateBarcode", item.Barcode);
            }

            // The item's unit must match a stored unit code ignoring case; the item's own code is
            // not normalised.
            var units = await tx.QueryAsync<UnitOfMeasure>(null);
            if (units.All(u => !u.Code.Equals(item.UnitCode, StringComparison.OrdinalIgnoreCase)))
            {
                throw new BusinessException("Err.Unit.Unknown", item.UnitCode);
            }

            var existing = await tx.GetAsync<InventoryItem>(item.Id);
            if (existing == null)
            {
                // A new item owns no stock record yet; its first quantity becomes
                // a journalised opening movement so the ledger accounts for it.
                var opening = item.Quantity > 0 ? item.Quantity : openingQuantity;
                // The row is inserted at zero and the opening amount is handed to the engine as an
                // Opening movement at the item's average cost.
                item.Quantity = 0m;
                tx.Insert(item);
                if (opening > 0)
                {
                    await stock.PostAsync(tx, item.Id, StockMovementType.OpeningBalance, opening, item.AverageCost,
                        new StockReference("Opening", item.Id, item.Sku));
                }
            }
            else
            {
                // Quantity, average cost and last price move only through stock
                // documents; a master-data save cannot revalue stock silently.
                item.Quantity = existing.Quantity;
                // A submitted average cost is taken only while the stored one is zero; e.g. stored
                // 0 and submitted 2.5 keeps 2.5, stored 3 and submitted 2.5 keeps 3.
                item.AverageCost = existing.AverageCost == 0 && item.AverageCost > 0 ? item.AverageCost : existing.AverageCost;
                item.LastPurchaseCost = existing.LastPurchaseCost;
                // The stored version is carried over so the update is made against the row as it
                // was read.
                item.Version = existing.Version;
                tx.Update(item);
            }

            await core.Audit.WriteAsync(tx, new AuditEntry("InventoryChange")
            {
                Description = existing == null ? "created" : "updated",
                EntityType = "InventoryItem",
                EntityId = item.Id,
                EntityRef = item.Sku,
            });
        }, ct);

        // Published only after TransactAsync has returned, so no event follows a save that threw.
        core.Events.Publish(new GalreVik.Application.Abstractions.StockChanged());
        return item;
    }

    public async Task<List<UnitOfMeasure>> GetUnitsAsync(CancellationToken ct = default)
    {
        var units = await core.Store.QueryAsync<UnitOfMeasure>(null, ct);
        // Units group by dimension and, within one, run from the smallest factor to base upward.
        return units.OrderBy(u => u.Dimension).ThenBy(u => u.FactorToBase).ToList();
    }

    public async Task<UnitOfMeasure> SaveUnitAsync(UnitOfMeasure unit, CancellationToken ct = default)
    {
        core.Auth.Demand("inventory.manage");
        if (string.IsNullOrWhiteSpace(unit.Code))
        {
            throw new BusinessException("Err.Required", "Code");
        }

        if (unit.FactorToBase <= 0)
        {
            throw new BusinessException("Err.Value.Positive");
        }

        // The code is upper-cased before the duplicate check, which upper-cases stored codes too,
        // so "kg" and "KG" collide.
        unit.Code = unit.Code.Trim().ToUpperInvariant();
        await core.Store.TransactAsync(async tx =>
        {
            // Read before the duplicate check because the system-unit rule and the version copy
            // below both need it.
            var existing = await tx.GetAsync<UnitOfMeasure>(unit.Id);
            if (await tx.AnyAsync<UnitOfMeasure>(u => u.Id != unit.Id && u.Code.ToUpper() == unit.Code))
            {
                throw new BusinessException("Err.Unit.Duplicate", unit.Code);
            }

            // On a system unit only the code, factor and dimension are frozen; other fields may
            // still be saved.
            if (existing is { IsSystem: true } && (existing.Code != unit.Code
                    || existing.FactorToBase != unit.FactorToBase || existing.Dimension != unit.Dimension))
            {
                // The built-in vocabulary is the arithmetic's ground truth; it is
                // extended by adding units, never by redefining the existing ones.
                throw new BusinessException("Err.Unit.System");
            }

            if (existing == null)
            {
                tx.Insert(unit);
            }
            else
            {
                unit.Version = existing.Version;
                // The stored flag is kept, so saving an existing unit cannot set or clear
                // IsSystem.
                unit.IsSystem = existing.IsSystem;
                tx.Update(unit);
            }

            await core.Audit.WriteAsync(tx, new AuditEntry("MasterDataChange")
            {
                EntityType = "UnitOfMeasure",
                EntityId = unit.Id,
                EntityRef = unit.Code,
            });
        }, ct);

        return unit;
    }

    public async Task<StockAdjustment> AdjustAsync(IReadOnlyList<StockCountLine> lines, string reason, CancellationToken ct = default)
    {
        core.Auth.Demand("stock.adjust");
        if (lines.Count == 0)
        {
            throw new BusinessException("Err.Lines.Empty");
        }

        if (string.IsNullOrWhiteSpace(reason))
        {
            throw new BusinessException("Err.Reason.Required");
        }

        // Counted quantities are absolute, so zero is allowed and means the item was counted
        // empty.
        if (lines.Any(l => l.CountedQuantity < 0))
        {
            throw new BusinessException("Err.Value.Negative");
        }

        var result = await core.Store.TransactAsync(async tx =>
        {
            var adjustment = new StockAdjustment
            {
                Number = await core.Numbers.NextAsync(tx, "adjustment"),
                BusinessDate = core.BusinessDate(tx.Now),
                Reason = reason.Trim(),
                UserId = core.User.UserId,
                UserName = core.User.FullName,
            };
            // One reference is shared by every line so all movements point back to this
            // adjustment.
            var reference = new StockReference("Adjustment", adjustment.Id, adjustment.Number, adjustment.Reason);
            foreach (var line in lines)
            {
                var item = await tx.GetRequiredAsync<InventoryItem>(line.ItemId);
                // The difference is counted minus book; e.g. book 12 and counted 9 gives -3.
                var difference = line.CountedQuantity - item.Quantity;
                adjustment.Lines.Add(new StockAdjustmentLine
                {
                    ItemId = item.Id,
                    ItemName = item.NameEn.Length > 0 ? item.NameEn : item.NameAr,
                    PreviousQuantity = item.Quantity,
                    NewQuantity = line.CountedQuantity,
                    Difference = difference,
                    UnitCost = item.AverageCost,
                });
                // A line matching the book quantity still appears on the document but posts
                // nothing.
                if (difference != 0)
                {
                    await stock.PostAsync(tx, item.Id, StockMovementType.Adjustment, difference, null, reference);
                }
            }

            // Value change is the rounded sum of difference times cost; e.g. -3 at 4.20 and +2 at
            // 1.50 gives -12.60 + 3.00 = -9.60.
            adjustment.ValueChange = core.Round(adjustment.Lines.Sum(l => l.Difference * l.UnitCost));
            tx.Insert(adjustment);

            await core.Audit.WriteAsync(tx, new AuditEntry("InventoryAdjustment")
            {
                EntityType = "StockAdjustment",
                EntityId = adjustment.Id,
                EntityRef = adjustment.Number,
                Reason = adjustment.Reason,
                Before = string.Join("; ", adjustment.Lines.Select(l => $"{l.ItemName}: {l.PreviousQuantity:0.###}")),
                After = string.Join("; ", adjustment.Lines.Select(l => $"{l.ItemName}: {l.NewQuantity:0.###}")),
            });
            return adjustment;
        }, ct);

        core.Events.Publish(new GalreVik.Application.Abstractions.StockChanged());
        return result;
    }

    public async Task<StockAdjustment> ManualEntryAsync(IReadOnlyList<StockMoveLine> lines, string reason,
        CancellationToken ct = default)
    {
        core.Auth.Demand("stock.adjust");
        // A signed line either removes units (an off-system removal) or returns
        // them (an undone one); the line's own sign reads as which it is.
        return await MoveAsync(lines, reason, StockMovementType.ManualEntry, null, ct);
    }

    public async Task<StockAdjustment> TransferAsync(IReadOnlyList<StockMoveLine> lines, bool incoming, string location,
        string reason, CancellationToken ct = default)
    {
        core.Auth.Demand("stock.adjust");
        if (string.IsNullOrWhiteSpace(location))
        {
            throw new BusinessException("Err.Required", "Location");
        }

        // Transfer lines must be positive because direction comes from incoming; manual entries
        // may be signed and only zero is refused in MoveAsync.
        if (lines.Any(l => l.Quantity <= 0))
        {
            throw new BusinessException("Err.Value.Positive");
        }

        // A non-null location is what MoveAsync reads as a transfer.
        return await MoveAsync(lines, reason, incoming ? StockMovementType.TransferIn : StockMovementType.TransferOut,
            location.Trim(), ct);
    }

    /// <summary>
    /// Posts a list of stock moves as one recorded document. Every line moves
    /// stock through <see cref="IStockEngine"/>; only the audit wording and the
    /// reason differ per move kind.
    /// </summary>
    private async Task<StockAdjustment> MoveAsync(IReadOnlyList<StockMoveLine> lines, string reason,
        StockMovementType type, string? location, CancellationToken ct)
    {
        if (lines.Count == 0)
        {
            throw new BusinessException("Err.Lines.Empty");
        }

        if (string.IsNullOrWhiteSpace(reason))
        {
            throw new BusinessException("Err.Reason.Required");
        }

        // Only zero is refused here; what a sign means depends on the caller.
        if (lines.Any(l => l.Quantity == 0))
        {
            throw new BusinessException("Err.Value.Positive");
        }

        var result = await core.Store.TransactAsync(async tx =>
        {
            // One converter is fetched per transaction and used for every line.
            var converter = await stock.ConverterAsync(tx);
            var moved = new StockAdjustment
            {
                Number = await core.Numbers.NextAsync(tx,
                    location == null ? "adjustment" : "transfer"),
                BusinessDate = core.BusinessDate(tx.Now),
                Reason = reason.Trim(),
                UserId = core.User.UserId,
                UserName = core.User.FullName,
                IsTransfer = location != null,
                TransferLocation = location,
            };
            var kind = location == null ? "ManualEntry" : "Transfer";
            // For transfers the location prefixes the reason; e.g. location "Branch 2" and reason
            // "restock" gives "Branch 2: restock".
            var reference = new StockReference(kind, moved.Id, moved.Number,
                location == null ? moved.Reason : location + ": " + moved.Reason);
            foreach (var line in lines)
            {
                var item = await tx.GetRequiredAsync<InventoryItem>(line.ItemId);

                // A line is written in a unit appropriate to its move; the stock
                // works in the item's own unit, so it is converted across first.
                var qty = converter.ToStockUnit(line.Quantity,
                    string.IsNullOrEmpty(line.UnitCode) ? item.UnitCode : line.UnitCode, item);
                if (type == StockMovementType.TransferOut)
                {
                    // Outgoing transfers are flipped after conversion; since transfer lines are
                    // validated positive, TransferOut always posts a negative quantity, while
                    // manual entries keep their own sign.
                    qty = -qty;
                }

                // A cost is passed only for incoming quantities with a unit cost given. The price
                // per line unit becomes a price per stock unit by multiplying by how many line
                // units one stock unit holds; e.g. 1000 line units per stock unit at 0.002 gives
                // 2.
                var cost = line.UnitCost != null && qty > 0
                    ? converter.Convert(1m, item.UnitCode,
                        string.IsNullOrEmpty(line.UnitCode) ? item.UnitCode : line.UnitCode, item) * line.UnitCost.Value
                    : (decimal?)null;

                var recorded = await stock.PostAsync(tx, item.Id, type, qty, cost, reference,
                    allowShortfall: qty < 0);
                moved.Lines.Add(new StockAdjustmentLine
                {
                    ItemId = item.Id,
                    ItemName = recorded.ItemName,
                    PreviousQuantity = recorded.BalanceAfter - qty,
                    NewQuantity = recorded.BalanceAfter,
                    Difference = qty,
                    UnitCost = recorded.UnitCost,
                });
            }

            moved.ValueChange = core.Round(moved.Lines.Sum(l => l.Difference * l.UnitCost));
            tx.Insert(moved);

            await core.Audit.WriteAsync(tx, new AuditEntry("InventoryAdjustment")
            {
                Description = type.ToString(),
                EntityType = "StockAdjustment",
                EntityId = moved.Id,
                EntityRef = moved.Number,
                Reason = moved.Reason,
                After = string.Join("; ", moved.Lines.Select(l => $"{l.ItemName}: {l.Difference:+0.###;-0.###}")),
            });
            return moved;
        }, ct);

        core.Events.Publish(new GalreVik.Application.Abstractions.StockChanged());
        return result;
    }

    public async Task<WasteRecord> RecordWasteAsync(WasteRequest request, CancellationToken ct = default)
    {
        core.Auth.Demand("waste.record");
        if (request.Quantity <= 0)
        {
            throw new BusinessException("Err.Value.Positive");
        }

        if (string.IsNullOrWhiteSpace(request.ReasonCode))
        {
            throw new BusinessException("Err.Reason.Required");
        }

        var result = await core.Store.TransactAsync(async tx =>
        {
            var waste = new WasteRecord
            {
                Number = await core.Numbers.NextAsync(tx, "waste"),
                Source = request.Source,
                SourceItemId = request.ItemId,
                VariantId = request.VariantId,
                Quantity = request.Quantity,
                ReasonCode = request.ReasonCode,
                Notes = request.Notes,
                EmployeeId = core.User.UserId,
                EmployeeName = core.User.FullName,
                BusinessDate = core.BusinessDate(tx.Now),
            };
            var reference = new StockReference("Waste", waste.Id, waste.Number, request.ReasonCode);
            decimal cost;
            // Raw materials leave stock directly; menu items go through their recipe ingredients
            // below.
            if (request.Source == WasteSource.InventoryItem)
            {
                var item = await tx.GetRequiredAsync<InventoryItem>(request.ItemId);
                var converter = await stock.ConverterAsync(tx);
                // The record keeps the unit as entered, while the movement uses the converted
                // stock quantity.
                var unit = string.IsNullOrEmpty(request.UnitCode) ? item.UnitCode : request.UnitCode;
                var qty = converter.ToStockUnit(request.Quantity, unit, item);
                // A shortfall is allowed here, unlike the recipe-ingredient postings below, which
                // pass the default.
                var movement = await stock.PostAsync(tx, item.Id, StockMovementType.Waste, -qty, null, reference,
                    allowShortfall: true);
                // Cost is the quantity in stock units times the unit cost the engine reports for
                // the movement.
                cost = qty * movement.UnitCost;
                waste.ItemName = movement.ItemName;
                waste.UnitCode = unit;
            }
            else
            {
                var menuItem = await tx.GetRequiredAsync<MenuItem>(request.ItemId);
                var variant = menuItem.Variants.FirstOrDefault(v => v.Id == request.VariantId);
                waste.ItemName = variant == null ? menuItem.NameEn : $"{menuItem.NameEn} ({variant.NameEn})";
                // Finished dishes are always recorded in pieces.
                waste.UnitCode = "PCS";

                // A finished dish is costed through its recipe expanded to raw
                // ingredients, so a wasted menu item leaves stock accurately.
                var ingredients = await stock.IngredientsForAsync(tx, menuItem.Id, request.VariantId, Array.Empty<(Guid, Guid, decimal)>());
                if (ingredients.Count == 0)
                {
                    // With no ingredients nothing leaves stock, and the cost falls back to the
                    // variant's cost, else the menu item's, times the count.
                    cost = (variant?.Cost ?? menuItem.Cost) * request.Quantity;
                }
                else
                {
                    cost = 0m;
                    // Each ingredient's per-dish quantity is multiplied by the wasted count and
                    // rounded to six decimals; e.g. 0.125 per dish times 3 posts -0.375.
                    foreach (var (rawId, quantity) in ingredients)
                    {
                        var movement = await stock.PostAsync(tx, rawId, StockMovementType.Waste,
                            -Math.Round(quantity * request.Quantity, 6), null, reference);
                        // Movement quantities are negative here, so negating them gives a positive
                        // cost contribution.
                        cost += -movement.Quantity * movement.UnitCost;
                    }
                }
            }

            // Rounding happens once on the total, not per ingredient.
            waste.EstimatedCost = core.Round(cost);
            tx.Insert(waste);
            await core.Audit.WriteAsync(tx, new AuditEntry("Waste")
            {
                EntityType = "WasteRecord",
                EntityId = waste.Id,
                EntityRef = waste.Number,
                Reason = request.ReasonCode,
                Description = $"{waste.ItemName} x {waste.Quantity:0.###} {waste.UnitCode} = {waste.EstimatedCost}",
            });
            return waste;
        }, ct);

        core.Events.Publish(new GalreVik.Application.Abstractions.StockChanged());
        return result;
    }

    public async Task<List<WasteRecord>> GetWasteAsync(DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        // Holders of waste.record may read waste without a view permission.
        if (!core.Auth.Has("waste.record"))
        {
            DemandView();
        }

        // Both ends of the date range are inclusive; newest records come first.
        var waste = await core.Store.QueryAsync<WasteRecord>(w => w.BusinessDate >= from && w.BusinessDate <= to, ct);
        return waste.OrderByDescending(w => w.CreatedAt).ToList();
    }

    public async Task<List<InventoryTransaction>> GetMovementsAsync(MovementQuery query, CancellationToken ct = default)
    {
        DemandView();
        // A missing bound leaves that end of the range open.
        var from = query.From ?? DateOnly.MinValue;
        var to = query.To ?? DateOnly.MaxValue;
        var movements = await core.Store.QueryAsync<InventoryTransaction>(
            m => m.BusinessDate >= from && m.BusinessDate <= to
                 && (query.ItemId == null || m.ItemId == query.ItemId)
                 && (query.Type == null || m.Type == query.Type), ct);
        // Max is applied after sorting, so the newest movements are the ones kept.
        return movements.OrderByDescending(m => m.CreatedAt).Take(query.Max).ToList();
    }

    public async Task<List<StockAlert>> GetAlertsAsync(CancellationToken ct = default)
    {
        // No permission is checked here, and only active items are considered.
        var items = await core.Store.QueryAsync<InventoryItem>(i => i.IsActive, ct);
        var alerts = new List<StockAlert>();
        // Out and Low alerts come first, taken from each item's own IsOut and IsLow flags.
        alerts.AddRange(items.Where(i => i.IsOut).Select(i => new StockAlert(i, "Out", i.Quantity)));
        alerts.AddRange(items.Where(i => i.IsLow).Select(i => new StockAlert(i, "Low", i.Quantity)));

        var tracked = items.Where(i => i.TrackExpiry).ToDictionary(i => i.Id);
        if (tracked.Count > 0)
        {
            var today = DateOnly.FromDateTime(core.Clock.Now);
            // A negative setting is clamped to zero; e.g. 3 includes lots expiring up to three
            // days ahead, and -2 limits the window to today.
            var limit = today.AddDays(Math.Max(0, core.Pos.ExpiryAlertDays));
            // Only an upper bound is set, so lots that expired earlier are included too.
            var lots = await core.Store.QueryAsync<StockLot>(
                l => l.QuantityRemaining > 0 && l.ExpiryDate != null && l.ExpiryDate <= limit, ct);
            // Lots of items that are inactive or not tracking expiry are dropped; the rest run
            // from earliest expiry.
            foreach (var lot in lots.Where(l => tracked.ContainsKey(l.ItemId)).OrderBy(l => l.ExpiryDate))
            {
                // A lot dated before today is Expired; one dated today through the limit is
                // Expiring.
                alerts.Add(new StockAlert(tracked[lot.ItemId], lot.ExpiryDate < today ? "Expired" : "Expiring",
                    lot.QuantityRemaining, lot.ExpiryDate));
            }
        }

        return alerts;
    }

    public async Task<List<StockAdjustment>> GetAdjustmentsAsync(CancellationToken ct = default)
    {
        DemandView();
        // Manual entries and transfers are stored as StockAdjustment too, so they appear here
        // alongside counts.
        var adjustments = await core.Store.QueryAsync<StockAdjustment>(null, ct);
        return adjustments.OrderByDescending(a => a.CreatedAt).ToList();
    }
}
