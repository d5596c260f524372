/*
 * Runs the supplier side of purchasing: supplier records, purchase orders, goods receipts,
 * supplier invoices, payments and returns. Each changing call does its reads, checks, writes and
 * audit entry inside one _core.Store.TransactAsync delegate. PrepareLinesAsync validates and
 * prices lines, and PostLinesAsync turns them into stock movements through _stock, so receipts,
 * direct invoices and returns are priced and posted the same way. Orders track ReceivedQuantity
 * per line, which ReceiveAsync advances. Invoices either bill existing receipts or post stock
 * themselves (ReceivedStock), and that decides later whether they can be cancelled or must be
 * returned. Stock and shift events are published only after the transaction call returns.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Application.Audit;
using GalreVik.Application.Cash;
using GalreVik.Application.Common;
using GalreVik.Application.Inventory;
using GalreVik.Domain.Cash;
using GalreVik.Domain.Common;
using GalreVik.Domain.Inventory;
using GalreVik.Domain.Purchasing;

namespace GalreVik.Application.Purchasing;

public sealed class PurchasingService : IPurchasingService
{
    /// <summary>
    /// Shared services reached through this field: authorization, the data store, numbering, audit,
    /// rounding, current user and session, and event publishing.
    /// </summary>
    private readonly ServiceCore _core;

    /// <summary>
    /// Stock engine used for unit conversion and for posting stock movements; only the two line
    /// helpers use it.
    /// </summary>
    private readonly IStockEngine _stock;

    public PurchasingService(ServiceCore core, IStockEngine stock)
    {
        _core = core;
        _stock = stock;
    }

    /// <summary>
    /// Passes for holders of either purchasing.view or purchasing.manage, so manage alone is enough
    /// to read; otherwise it falls through to Demand for the view permission.
    /// </summary>
    private void DemandView()
    {
        if (!_core.Auth.Has("purchasing.view") && !_core.Auth.Has("purchasing.manage"))
        {
            _core.Auth.Demand("purchasing.view");
        }
    }

    public async Task<List<Supplier>> GetSuppliersAsync(bool includeInactive = true, CancellationToken ct = default)
    {
        // Suppliers are also needed by people who maintain them, receive goods or manage
        // inventory, so any of those three permissions skips the purchasing view check.
        if (!_core.Auth.Has("suppliers.manage") && !_core.Auth.Has("purchase.receive") && !_core.Auth.Has("inventory.manage"))
        {
            DemandView();
        }

        // With includeInactive true the filter admits every supplier, and with false it keeps only
        // active ones; sorting by NameEn happens in memory after the query.
        return (await _core.Store.QueryAsync<Supplier>((Supplier s) => includeInactive || s.IsActive, ct)).OrderBy((Supplier s) => s.NameEn).ToList();
    }

    /// <summary>
    /// Upserts a supplier after validation and returns the same object it was given, with Version
    /// taken from the store when it updates.
    /// </summary>
    public async Task<Supplier> SaveSupplierAsync(Supplier supplier, CancellationToken ct = default)
    {
        _core.Auth.Demand("suppliers.manage");
        // A supplier needs a name in at least one language; English or Arabic alone is enough.
        if (string.IsNullOrWhiteSpace(supplier.NameEn) && string.IsNullOrWhiteSpace(supplier.NameAr))
        {
            throw new BusinessException("Err.Required", ["Name"]);
        }

        // The email is only checked for an '@'; an empty or blank email is allowed.
        if (!string.IsNullOrWhiteSpace(supplier.Email) && !supplier.Email!.Contains('@'))
        {
            throw new BusinessException("Err.Email.Invalid");
        }

        await _core.Store.TransactAsync(async delegate (IDataTransaction tx)
        {
            // The duplicate check is case-insensitive on the trimmed English name and excludes the
            // record itself, so re-saving an unchanged supplier passes. A blank English name skips
            // the check, so Arabic-only suppliers are never rejected as duplicates.
            string name = supplier.NameEn.Trim().ToLower();
            if (name.Length > 0 && await tx.AnyAsync((Supplier s) => s.Id != supplier.Id && s.NameEn.ToLower() == name))
            {
                throw new BusinessException("Err.Supplier.Duplicate");
            }

            // Insert or update is decided by whether the Id already exists in the store, not by a
            // flag from the caller.
            Supplier existing = await tx.GetAsync<Supplier>(supplier.Id);
            if (existing == null)
            {
                tx.Insert(supplier);
            }
            else
            {
                // Version is copied from the stored row onto the incoming object before Update, so
                // a Version set by the caller never reaches the store.
                supplier.Version = existing.Version;
                tx.Update(supplier);
            }

            await _core.Audit.WriteAsync(tx, new AuditEntry("MasterDataChange")
            {
                Description = "supplier",
                EntityType = "Supplier",
                EntityId = supplier.Id,
                EntityRef = supplier.NameEn
            });
        }, ct);
        return supplier;
    }

    public async Task<SupplierStatement> GetStatementAsync(Guid supplierId, CancellationToken ct = default)
    {
        DemandView();
        Supplier sup = await _core.Store.GetRequiredAsync<Supplier>(supplierId);
        // Each document kind is loaded in full for this supplier, and all four lists are returned
        // newest first.
        List<PurchaseOrder> orders = await _core.Store.QueryAsync<PurchaseOrder>((PurchaseOrder o) => o.SupplierId == supplierId, ct);
        List<GoodsReceipt> receipts = await _core.Store.QueryAsync<GoodsReceipt>((GoodsReceipt r) => r.SupplierId == supplierId, ct);
        List<PurchaseInvoice> invoices = await _core.Store.QueryAsync<PurchaseInvoice>((PurchaseInvoice i) => i.SupplierId == supplierId, ct);
        List<PurchaseReturn> returns = await _core.Store.QueryAsync<PurchaseReturn>((PurchaseReturn r) => r.SupplierId == supplierId, ct);
        // Cancelled invoices are left out of the money totals but still appear in the invoice
        // history list.
        List<PurchaseInvoice> live = invoices.Where((PurchaseInvoice i) => !i.IsCancelled).ToList();
        decimal invoiced = live.Sum((PurchaseInvoice i) => i.Total);
        decimal paid = live.Sum((PurchaseInvoice i) => i.PaidAmount);
        // Balance is invoiced minus paid minus returns: invoices of 5000, payments of 3000 and
        // returns of 400 give 1600 still owed. Returns count whether or not they name an invoice.
        decimal purchaseReturnTotal = returns.Sum((PurchaseReturn r) => r.Total);
        return new SupplierStatement(sup, invoiced, paid, purchaseReturnTotal, invoiced - paid - purchaseReturnTotal, orders.OrderByDescending((PurchaseOrder o) => o.Date).ToList(), receipts.OrderByDescending((GoodsReceipt r) => r.Date).ToList(), invoices.OrderByDescending((PurchaseInvoice i) => i.Date).ToList(), returns.OrderByDescending((PurchaseReturn r) => r.Date).ToList());
    }

    /// <summary>
    /// Validates and prices lines in place and returns their sum. Each line must name an existing
    /// item, have a positive quantity and a non-negative cost, and use a unit that converts to the
    /// item's stock unit. A missing UnitCode defaults to the item's unit, ItemName is refreshed
    /// from the item, and Total is recomputed, and callers store these changed lines.
    /// </summary>
    private async Task<decimal> PrepareLinesAsync(IDataTransaction tx, List<PurchaseLine> lines, bool requireCost = true)
    {
        // An empty list throws, so callers that first drop zero-quantity lines fail here when
        // nothing is left.
        if (lines.Count == 0)
        {
            throw new BusinessException("Err.Lines.Empty");
        }

        UnitConverter converter = await _stock.ConverterAsync(tx);
        foreach (PurchaseLine line in lines)
        {
            InventoryItem item = await tx.GetAsync<InventoryItem>(line.ItemId) ?? throw new NotFoundException("InventoryItem");
            if (line.Quantity <= 0m)
            {
                throw new BusinessException("Err.Value.Positive");
            }

            if (line.UnitCost < 0m || (requireCost && line.UnitCost < 0m))
            {
                throw new BusinessException("Err.Value.Negative");
            }

            if (string.IsNullOrWhiteSpace(line.UnitCode))
            {
                line.UnitCode = item.UnitCode;
            }

            if (!converter.CanConvert(line.UnitCode, item.UnitCode, item))
            {
                throw new BusinessException("Err.Unit.NoConversion", [line.UnitCode, item.UnitCode]);
            }

            line.ItemName = ((item.NameEn.Length > 0) ? item.NameEn : item.NameAr);
            // Each line's Total is rounded on its own and the returned sum adds those rounded
            // totals, so a document total always equals the sum of its lines.
            line.Total = _core.Round(line.Quantity * line.UnitCost);
        }

        return lines.Sum((PurchaseLine l) => l.Total);
    }

    /// <summary>
    /// Converts each line to the item's stock unit and posts one movement per line. Cost per stock
    /// unit is the line Total divided by the converted quantity, rounded to 6 places: 2 boxes
    /// costing 120 in total, converting to 24 pieces, post at 5 each.
    /// </summary>
    private async Task PostLinesAsync(IDataTransaction tx, IEnumerable<PurchaseLine> lines, StockMovementType type, StockReference reference)
    {
        UnitConverter converter = await _stock.ConverterAsync(tx);
        foreach (PurchaseLine line in lines)
        {
            InventoryItem item = await tx.GetRequiredAsync<InventoryItem>(line.ItemId);
            decimal stockQty = converter.ToStockUnit(line.Quantity, line.UnitCode, item);
            // Lines whose converted quantity is zero post nothing.
            if (!(stockQty == 0m))
            {
                decimal unitCost = ((stockQty == 0m) ? 0m : Math.Round(line.Total / stockQty, 6));
                // Returns post a negative quantity with no expiry or batch and the last flag true;
                // purchases post a positive quantity that carries the line's expiry date and batch
                // number.
                if (type == StockMovementType.SupplierReturn)
                {
                    await _stock.PostAsync(tx, item.Id, type, -stockQty, unitCost, reference, null, null, true);
                }
                else
                {
                    await _stock.PostAsync(tx, item.Id, type, stockQty, unitCost, reference, line.ExpiryDate, line.BatchNo, false);
                }
            }
        }
    }

    /// <summary>
    /// A missing supplier becomes a business error rather than a NotFoundException, so callers
    /// report that a supplier is required.
    /// </summary>
    private static async Task<Supplier> SupplierAsync(IDataTransaction tx, Guid id)
    {
        return await tx.GetAsync<Supplier>(id) ?? throw new BusinessException("Err.Supplier.Required");
    }

    public async Task<List<PurchaseOrder>> GetOrdersAsync(CancellationToken ct = default)
    {
        DemandView();
        // Newest first by document date, then by creation time for documents that share a date.
        return (await _core.Store.QueryAsync<PurchaseOrder>(null, ct)).OrderByDescending((PurchaseOrder o) => o.Date).ThenByDescending((PurchaseOrder o) => o.CreatedAt).ToList();
    }

    public async Task<PurchaseOrder> SaveOrderAsync(PurchaseOrder order, CancellationToken ct = default)
    {
        _core.Auth.Demand("purchasing.manage");
        return await _core.Store.TransactAsync(async delegate (IDataTransaction tx)
        {
            Supplier supplier = await SupplierAsync(tx, order.SupplierId);
            PurchaseOrder existing = await tx.GetAsync<PurchaseOrder>(order.Id);
            // Only drafts may be re-saved; an Id not found in the store goes through as an insert.
            if (existing != null && existing.Status != PurchaseOrderStatus.Draft)
            {
                throw new BusinessException("Err.Purchase.NotDraft");
            }

            // Supplier names are copied onto the order when it is saved, and an empty English name
            // falls back to the Arabic one.
            order.SupplierName = ((supplier.NameEn.Length > 0) ? supplier.NameEn : supplier.NameAr);
            order.SupplierNameAr = supplier.NameAr;
            order.Total = await PrepareLinesAsync(tx, order.Lines);
            // ReceivedQuantity is reset on every save. This holds because receiving moves an order
            // out of Draft, and only drafts reach this point.
            foreach (PurchaseLine line in order.Lines)
            {
                line.ReceivedQuantity = 0m;
            }

            if (existing == null)
            {
                // A number is drawn from the purchase_order sequence only on first insert; updates
                // keep the stored Number and Version.
                order.Number = await _core.Numbers.NextAsync(tx, "purchase_order");
                order.Status = PurchaseOrderStatus.Draft;
                tx.Insert(order);
            }
            else
            {
                order.Version = existing.Version;
                order.Number = existing.Number;
                tx.Update(order);
            }

            await _core.Audit.WriteAsync(tx, new AuditEntry("Purchase")
            {
                Description = "purchase order saved",
                EntityType = "PurchaseOrder",
                EntityId = order.Id,
                EntityRef = order.Number,
                After = order.Total.ToString()
            });
            return order;
        }, ct);
    }

    public async Task<PurchaseOrder> SetOrderStatusAsync(Guid orderId, PurchaseOrderStatus status, CancellationToken ct = default)
    {
        _core.Auth.Demand("purchasing.manage");
        // Draft and Partial can't be requested here; they are set only by SaveOrderAsync
        // and ReceiveAsync.
        if (status is not (PurchaseOrderStatus.Ordered or PurchaseOrderStatus.Received or PurchaseOrderStatus.Cancelled))
        {
            throw new BusinessException("Err.Purchase.Status");
        }

        return await _core.Store.TransactAsync(async delegate (IDataTransaction tx)
        {
            PurchaseOrder order = await tx.GetRequiredAsync<PurchaseOrder>(orderId);
            // Allowed moves: Draft to Ordered; to Cancelled from any status not yet receiving or
            // already cancelled; Partial to Received, which closes an order whose
            // remaining quantities are not expected.
            bool allowed = status switch
            {
                PurchaseOrderStatus.Ordered => order.Status == PurchaseOrderStatus.Draft,
                PurchaseOrderStatus.Cancelled => order.Status is not (PurchaseOrderStatus.Partial or PurchaseOrderStatus.Received or PurchaseOrderStatus.Cancelled),
                PurchaseOrderStatus.Received => order.Status == PurchaseOrderStatus.Partial,
                _ => true
            };
            if (!allowed)
            {
                throw new BusinessException("Err.Purchase.Status");
            }

            // The previous status is captured before it is overwritten, for the audit Before
            // field.
            PurchaseOrderStatus before = order.Status;
            order.Status = status;
            tx.Update(order);
            await _core.Audit.WriteAsync(tx, new AuditEntry("Purchase")
            {
                Description = "purchase order status",
                EntityType = "PurchaseOrder",
                EntityId = order.Id,
                EntityRef = order.Number,
                Before = before.ToString(),
                After = status.ToString()
            });
            return order;
        }, ct);
    }

    public async Task<List<GoodsReceipt>> GetReceiptsAsync(CancellationToken ct = default)
    {
        // Receivers can list receipts without the purchasing view permission.
        if (!_core.Auth.Has("purchase.receive"))
        {
            DemandView();
        }

        return (await _core.Store.QueryAsync<GoodsReceipt>(null, ct)).OrderByDescending((GoodsReceipt r) => r.Date).ThenByDescending((GoodsReceipt r) => r.CreatedAt).ToList();
    }

    public async Task<GoodsReceipt> ReceiveAsync(ReceiveRequest request, CancellationToken ct = default)
    {
        _core.Auth.Demand("purchase.receive");
        // Lines with zero or negative quantity are dropped and the rest are cloned, so the pricing
        // and unit changes below don't alter the caller's request objects.
        List<PurchaseLine> lines = request.Lines.Where((PurchaseLine l) => l.Quantity > 0m).Select(Json.Clone<PurchaseLine>).ToList();
        GoodsReceipt receipt = await _core.Store.TransactAsync(async delegate (IDataTransaction tx)
        {
            PurchaseOrder order = null;
            Guid supplierId = request.SupplierId;
            Guid? orderId = request.PurchaseOrderId;
            if (orderId.HasValue)
            {
                order = await tx.GetRequiredAsync<PurchaseOrder>(orderId.Value);
                // Receiving against an order is allowed from Draft, Ordered or Partial.
                // The supplier is then taken from the order and request.SupplierId is ignored.
                if (order.Status is not (PurchaseOrderStatus.Draft or PurchaseOrderStatus.Ordered or PurchaseOrderStatus.Partial))
                {
                    throw new BusinessException("Err.Purchase.Status");
                }

                supplierId = order.SupplierId;
                foreach (PurchaseLine line in lines)
                {
                    // Each incoming line is matched to an order line, first by line Id and then by
                    // the same item and unit; no match throws.
                    PurchaseLine orderLine = order.Lines.FirstOrDefault((PurchaseLine l) => l.Id == line.Id) ?? order.Lines.FirstOrDefault((PurchaseLine l) => l.ItemId == line.ItemId && l.UnitCode == line.UnitCode) ?? throw new BusinessException("Err.Purchase.LineNotInOrder", [line.ItemName]);
                    // A line can't receive more than is still open: ordered 10 with 4 already
                    // received leaves 6, so receiving 7 throws and receiving 6 succeeds.
                    if (line.Quantity > orderLine.Quantity - orderLine.ReceivedQuantity)
                    {
                        throw new BusinessException("Err.Purchase.OverReceive", [orderLine.ItemName]);
                    }

                    orderLine.ReceivedQuantity += line.Quantity;
                    // The received line takes the order line's unit, which matters when the match
                    // was made by line Id.
                    line.UnitCode = orderLine.UnitCode;
                }

                // The order becomes Received only when every line is fully received. Any short
                // line keeps it Partial, including lines this receipt didn't touch.
                order.Status = (order.Lines.All((PurchaseLine l) => l.ReceivedQuantity >= l.Quantity) ? PurchaseOrderStatus.Received : PurchaseOrderStatus.Partial);
                tx.Update(order);
            }

            Supplier supplier = await SupplierAsync(tx, supplierId);
            // Date defaults to today from the transaction clock when the request leaves it unset.
            // Total comes from PrepareLinesAsync, which throws when no positive lines were sent.
            GoodsReceipt goodsReceipt = new GoodsReceipt
            {
                Number = await _core.Numbers.NextAsync(tx, "goods_receipt"),
                PurchaseOrderId = order?.Id,
                PurchaseOrderNumber = order?.Number,
                SupplierId = supplier.Id,
                SupplierName = ((supplier.NameEn.Length > 0) ? supplier.NameEn : supplier.NameAr),
                SupplierNameAr = supplier.NameAr,
                Date = ((request.Date == default(DateOnly)) ? DateOnly.FromDateTime(tx.Now) : request.Date),
                SupplierInvoiceNumber = request.SupplierInvoiceNumber?.Trim(),
                Lines = lines,
                Notes = request.Notes,
                ReceivedBy = _core.User.UserId,
                ReceivedByName = _core.User.FullName,
                Total = await PrepareLinesAsync(tx, lines)
            };
            // A receipt's lines record their whole quantity as received.
            foreach (PurchaseLine line in lines)
            {
                line.ReceivedQuantity = line.Quantity;
            }

            tx.Insert(goodsReceipt);
            // Stock is posted in the purchase direction and referenced to the receipt's number.
            await PostLinesAsync(tx, lines, StockMovementType.Purchase, new StockReference("GoodsReceipt", goodsReceipt.Id, goodsReceipt.Number));
            await _core.Audit.WriteAsync(tx, new AuditEntry("GoodsReceived")
            {
                EntityType = "GoodsReceipt",
                EntityId = goodsReceipt.Id,
                EntityRef = goodsReceipt.Number,
                Description = $"{goodsReceipt.SupplierName}: {goodsReceipt.Lines.Count} line(s), {goodsReceipt.Total}" + ((order == null) ? "" : (" from " + order.Number))
            });
            return goodsReceipt;
        }, ct);
        // StockChanged is published only after TransactAsync returns, so an exception inside the
        // transaction never raises it.
        _core.Events.Publish(new StockChanged());
        return receipt;
    }

    public async Task<List<PurchaseInvoice>> GetInvoicesAsync(CancellationToken ct = default)
    {
        DemandView();
        return (await _core.Store.QueryAsync<PurchaseInvoice>(null, ct)).OrderByDescending((PurchaseInvoice i) => i.Date).ThenByDescending((PurchaseInvoice i) => i.CreatedAt).ToList();
    }

    public async Task<PurchaseInvoice> CreateInvoiceAsync(InvoiceRequest request, CancellationToken ct = default)
    {
        _core.Auth.Demand("purchasing.manage");
        // The supplier's own invoice number is required because the duplicate check below relies
        // on it.
        if (string.IsNullOrWhiteSpace(request.SupplierInvoiceNumber))
        {
            throw new BusinessException("Err.Required", ["SupplierInvoiceNumber"]);
        }

        if (request.Discount < 0m || request.Tax < 0m)
        {
            throw new BusinessException("Err.Value.Negative");
        }

        // With no receipt Ids the invoice is a direct purchase whose own lines post stock, so the
        // caller also needs purchase.receive.
        bool direct = request.GoodsReceiptIds.Count == 0;
        if (direct)
        {
            _core.Auth.Demand("purchase.receive");
        }

        PurchaseInvoice invoice = await _core.Store.TransactAsync(async delegate (IDataTransaction tx)
        {
            Supplier supplier = await SupplierAsync(tx, request.SupplierId);
            string number = request.SupplierInvoiceNumber.Trim();
            // The same supplier invoice number, compared case-insensitively, is rejected only
            // against this supplier's non-cancelled invoices; cancelling an invoice frees its
            // number.
            if (await tx.AnyAsync((PurchaseInvoice i) => i.SupplierId == supplier.Id && !i.IsCancelled && i.SupplierInvoiceNumber!.ToLower() == number.ToLower()))
            {
                throw new BusinessException("Err.Purchase.DuplicateInvoice", [number]);
            }

            PurchaseInvoice inv = new PurchaseInvoice
            {
                Number = await _core.Numbers.NextAsync(tx, "purchase_invoice"),
                SupplierId = supplier.Id,
                SupplierName = ((supplier.NameEn.Length > 0) ? supplier.NameEn : supplier.NameAr),
                SupplierNameAr = supplier.NameAr,
                SupplierInvoiceNumber = number,
                Date = ((request.Date == default(DateOnly)) ? DateOnly.FromDateTime(tx.Now) : request.Date),
                DueDate = request.DueDate,
                Notes = request.Notes,
                ReceivedStock = direct
            };
            if (direct)
            {
                // Direct lines are filtered and cloned as receipt lines are, then priced by
                // PrepareLinesAsync.
                inv.Lines = (from l in request.Lines.Where((PurchaseLine l) => l.Quantity > 0m)
                             select Json.Clone(l)).ToList();
                inv.Subtotal = await PrepareLinesAsync(tx, inv.Lines);
            }
            else
            {
                // Distinct stops a receipt Id listed twice from being billed twice. Each receipt
                // must belong to the same supplier and not be invoiced yet. It is then linked to
                // this invoice and its already-priced lines are copied in.
                foreach (Guid receiptId in request.GoodsReceiptIds.Distinct())
                {
                    GoodsReceipt receipt = await tx.GetRequiredAsync<GoodsReceipt>(receiptId);
                    if (receipt.SupplierId != supplier.Id)
                    {
                        throw new BusinessException("Err.Purchase.SupplierMismatch");
                    }

                    if (receipt.PurchaseInvoiceId.HasValue)
                    {
                        throw new BusinessException("Err.Purchase.AlreadyInvoiced", [receipt.Number]);
                    }

                    receipt.PurchaseInvoiceId = inv.Id;
                    tx.Update(receipt);
                    inv.GoodsReceiptIds.Add(receipt.Id);
                    inv.Lines.AddRange(receipt.Lines.Select(Json.Clone<PurchaseLine>));
                }

                // Receipt lines were priced when the goods were received, so the subtotal is
                // summed without repricing.
                inv.Subtotal = inv.Lines.Sum((PurchaseLine l) => l.Total);
            }

            inv.Discount = _core.Round(request.Discount);
            inv.Tax = _core.Round(request.Tax);
            // The discount may not exceed the subtotal; tax has no upper limit.
            if (inv.Discount > inv.Subtotal)
            {
                throw new BusinessException("Err.Discount.TooLarge");
            }

            // For example, subtotal 1000, discount 50 and tax 142.50 give a total of 1092.50.
            inv.Total = inv.Subtotal - inv.Discount + inv.Tax;
            inv.PaymentStatus = SupplierPaymentStatus.Unpaid;
            tx.Insert(inv);
            // Stock is posted only for direct invoices; receipt-based invoices posted their stock
            // when the goods were received.
            if (direct)
            {
                await PostLinesAsync(tx, inv.Lines, StockMovementType.Purchase, new StockReference("PurchaseInvoice", inv.Id, inv.Number));
            }

            await _core.Audit.WriteAsync(tx, new AuditEntry("Purchase")
            {
                Description = $"invoice {number} {inv.Total}" + (direct ? " (direct purchase, stock received)" : ""),
                EntityType = "PurchaseInvoice",
                EntityId = inv.Id,
                EntityRef = inv.Number
            });
            return inv;
        }, ct);
        if (direct)
        {
            _core.Events.Publish(new StockChanged());
        }

        return invoice;
    }

    public async Task<PurchaseInvoice> AddPaymentAsync(Guid invoiceId, decimal amount, string method, string? reference, bool fromDrawer, CancellationToken ct = default)
    {
        _core.Auth.Demand("purchasing.manage");
        // The amount must be positive and a method must be named; rounding happens inside the
        // transaction, before the balance check.
        if (amount <= 0m)
        {
            throw new BusinessException("Err.Value.Positive");
        }

        if (string.IsNullOrWhiteSpace(method))
        {
            throw new BusinessException("Err.Required", ["Method"]);
        }

        PurchaseInvoice invoice = await _core.Store.TransactAsync(async delegate (IDataTransaction tx)
        {
            PurchaseInvoice inv = await tx.GetRequiredAsync<PurchaseInvoice>(invoiceId);
            if (inv.IsCancelled)
            {
                throw new BusinessException("Err.Purchase.Cancelled");
            }

            decimal roundedAmount = _core.Round(amount);
            // A payment may not exceed the invoice Balance, so an overpayment is rejected rather
            // than kept as credit.
            if (roundedAmount > inv.Balance)
            {
                throw new BusinessException("Err.Payment.Exceeds", [inv.Balance]);
            }

            if (fromDrawer)
            {
                // Drawer payments use the open shift on this session's terminal, taking the first
                // match.
                CashShift shift = (await tx.QueryAsync((CashShift s) => s.Status == ShiftStatus.Open && s.TerminalId == _core.Session.TerminalId)).FirstOrDefault();
                if (shift == null)
                {
                    throw new BusinessException("Err.Shift.NotOpen");
                }

                // The amount is checked against the shift's computed expected cash, so this
                // payment can't take more than the drawer should hold.
                if (roundedAmount > (await ShiftService.ComputeAsync(tx, shift)).ExpectedCash)
                {
                    throw new BusinessException("Err.Cash.Insufficient");
                }

                // cash.inout is demanded here, on top of purchasing.manage, before the cash-out
                // row is written.
                _core.Auth.Demand("cash.inout");
                tx.Insert(new CashTransaction
                {
                    ShiftId = shift.Id,
                    Type = CashTransactionType.CashOut,
                    Amount = roundedAmount,
                    ReasonCode = "supplier_payment",
                    Reason = $"{inv.SupplierName} {inv.SupplierInvoiceNumber}",
                    UserId = _core.User.UserId,
                    UserName = _core.User.FullName,
                    BusinessDate = _core.BusinessDate(tx.Now)
                });
            }

            // Each payment is kept on the invoice with who paid it and whether it came from the
            // drawer.
            inv.Payments.Add(new SupplierPayment
            {
                Date = DateOnly.FromDateTime(tx.Now),
                Amount = roundedAmount,
                Method = method.Trim(),
                Reference = reference?.Trim(),
                UserId = _core.User.UserId,
                UserName = _core.User.FullName,
                PaidFromDrawer = fromDrawer
            });
            inv.PaidAmount += roundedAmount;
            // The status becomes Paid once PaidAmount reaches Total and Partial before that: on a
            // 1000 total, paying 400 gives Partial and a further 600 gives Paid.
            inv.PaymentStatus = ((inv.PaidAmount >= inv.Total) ? SupplierPaymentStatus.Paid : SupplierPaymentStatus.Partial);
            tx.Update(inv);
            await _core.Audit.WriteAsync(tx, new AuditEntry("SupplierPayment")
            {
                EntityType = "PurchaseInvoice",
                EntityId = inv.Id,
                EntityRef = inv.Number,
                Description = $"{inv.SupplierName}: {roundedAmount} {method}" + (fromDrawer ? " (from drawer)" : "")
            });
            return inv;
        }, ct);
        // ShiftChanged is published after the transaction, and only for drawer payments, the only
        // case that writes cash.
        if (fromDrawer)
        {
            _core.Events.Publish(new ShiftChanged());
        }

        return invoice;
    }

    public async Task<PurchaseInvoice> CancelInvoiceAsync(Guid invoiceId, string reason, CancellationToken ct = default)
    {
        _core.Auth.Demand("purchasing.manage");
        if (string.IsNullOrWhiteSpace(reason))
        {
            throw new BusinessException("Err.Reason.Required");
        }

        return await _core.Store.TransactAsync(async delegate (IDataTransaction tx)
        {
            PurchaseInvoice invoice = await tx.GetRequiredAsync<PurchaseInvoice>(invoiceId);
            if (invoice.IsCancelled)
            {
                throw new BusinessException("Err.Purchase.Cancelled");
            }

            // Only unpaid invoices can be cancelled.
            if (invoice.PaidAmount > 0m)
            {
                throw new BusinessException("Err.Purchase.HasPayments");
            }

            // Direct invoices posted stock, so they must be reversed with a purchase return
            // instead of cancelled.
            if (invoice.ReceivedStock)
            {
                throw new BusinessException("Err.Purchase.UseReturn");
            }

            // Linked receipts are released so they can be invoiced again; an Id whose receipt no
            // longer loads is skipped.
            foreach (Guid id in invoice.GoodsReceiptIds)
            {
                GoodsReceipt goodsReceipt = await tx.GetAsync<GoodsReceipt>(id);
                if (goodsReceipt != null)
                {
                    goodsReceipt.PurchaseInvoiceId = null;
                    tx.Update(goodsReceipt);
                }
            }

            invoice.IsCancelled = true;
            // The reason is appended to the existing notes with ' | ', skipping blanks: empty
            // notes with the reason 'wrong price' give 'Cancelled: wrong price'.
            invoice.Notes = string.Join(" | ", (new string[2] { invoice.Notes, "Cancelled: " + reason.Trim() }).Where((string n) => !string.IsNullOrWhiteSpace(n)));
            tx.Update(invoice);
            await _core.Audit.WriteAsync(tx, new AuditEntry("Purchase")
            {
                Description = "invoice cancelled",
                EntityType = "PurchaseInvoice",
                EntityId = invoice.Id,
                EntityRef = invoice.Number,
                Reason = reason.Trim()
            });
            return invoice;
        }, ct);
    }

    public async Task<List<PurchaseReturn>> GetReturnsAsync(CancellationToken ct = default)
    {
        DemandView();
        return (await _core.Store.QueryAsync<PurchaseReturn>(null, ct)).OrderByDescending((PurchaseReturn r) => r.Date).ToList();
    }

    public async Task<PurchaseReturn> CreateReturnAsync(Guid supplierId, Guid? invoiceId, List<PurchaseLine> lines, string reason, CancellationToken ct = default)
    {
        _core.Auth.Demand("purchasing.manage");
        if (string.IsNullOrWhiteSpace(reason))
        {
            throw new BusinessException("Err.Reason.Required");
        }

        PurchaseReturn purchaseReturn = await _core.Store.TransactAsync(async delegate (IDataTransaction tx)
        {
            Supplier supplier = await SupplierAsync(tx, supplierId);
            PurchaseInvoice invoice = null;
            // The invoice link is optional; when given, the invoice must exist and belong to the
            // same supplier.
            if (invoiceId.HasValue)
            {
                invoice = await tx.GetRequiredAsync<PurchaseInvoice>(invoiceId.Value);
            }

            if (invoice != null && invoice.SupplierId != supplierId)
            {
                throw new BusinessException("Err.Purchase.SupplierMismatch");
            }

            // The return is always dated from the transaction clock, unlike receipts and invoices
            // whose date the caller may set; lines are filtered and cloned as elsewhere.
            PurchaseReturn ret = new PurchaseReturn
            {
                Number = await _core.Numbers.NextAsync(tx, "purchase_return"),
                SupplierId = supplier.Id,
                SupplierName = ((supplier.NameEn.Length > 0) ? supplier.NameEn : supplier.NameAr),
                SupplierNameAr = supplier.NameAr,
                Date = DateOnly.FromDateTime(tx.Now),
                PurchaseInvoiceId = invoice?.Id,
                PurchaseInvoiceNumber = invoice?.Number,
                Lines = (from l in lines.Where((PurchaseLine l) => l.Quantity > 0m)
                         select Json.Clone(l)).ToList(),
                Reason = reason.Trim(),
                UserId = _core.User.UserId,
                UserName = _core.User.FullName
            };
            ret.Total = await PrepareLinesAsync(tx, ret.Lines);
            // Returns against one invoice may not add up to more than its Total: with a 1000
            // invoice and 700 already returned, a new 400 return makes 1100 and throws.
            if (invoice != null && (from r in await tx.QueryAsync<PurchaseReturn>((PurchaseReturn r) => r.PurchaseInvoiceId == invoice.Id)
                                    select r.Total).Sum() + ret.Total > invoice.Total)
            {
                throw new BusinessException("Err.Purchase.ReturnExceeds");
            }

            tx.Insert(ret);
            // Stock leaves through PostLinesAsync as negative PurchaseReturn movements, with the
            // reason carried on the reference.
            await PostLinesAsync(tx, ret.Lines, StockMovementType.SupplierReturn, new StockReference("PurchaseReturn", ret.Id, ret.Number, ret.Reason));
            await _core.Audit.WriteAsync(tx, new AuditEntry("PurchaseReturn")
            {
                EntityType = "PurchaseReturn",
                EntityId = ret.Id,
                EntityRef = ret.Number,
                Description = $"{ret.SupplierName} {ret.Total}",
                Reason = ret.Reason
            });
            return ret;
        }, ct);
        // Published after the transaction returns, as it is for goods receipts.
        _core.Events.Publish(new StockChanged());
        return purchaseReturn;
    }
}
