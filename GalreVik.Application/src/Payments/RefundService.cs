/*
 * Prices and records refunds against paid orders, with every write in one store transaction.
 * Preview turns the selected line quantities into amounts through OrderCalculator.RefundAmount and
 * adds the delivery fee that is still unrefunded. RefundAsync checks the request and, when the
 * idempotency key was already used, returns the earlier refund. Otherwise it runs Preview with the
 * fee already refunded, then checks the remaining paid amount, the open drawer and authority. It
 * updates item and order totals, stock, loyalty and customer spending, and then inserts the refund
 * and an audit entry. Change events are published only after the transaction, and only for new
 * refunds.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Application.Audit;
using GalreVik.Application.Common;
using GalreVik.Application.Customers;
using GalreVik.Application.Inventory;
using GalreVik.Application.Security;
using GalreVik.Domain.Cash;
using GalreVik.Domain.Common;
using GalreVik.Domain.Customers;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Payments;
using GalreVik.Domain.Security;
using GalreVik.Domain.Settings;

namespace GalreVik.Application.Payments;

/// <summary>
/// Refunds and returns. Financial reversal is independent of stock reversal:
/// a refund can be money-only (customer keeps the item) or
/// include return-to-stock, which drives inventory back through <see cref="IStockEngine"/>.
///
/// Invariants:
///  - Refundable quantity per line never goes negative across repeated returns.
///  - Refund amount = the original line amount apportioned by quantity,
///    recomputed from stored values — totals are not hand-entered.
///  - The refund carries its own idempotency key.
///  - Order state recomputes: Partially / Fully refunded.
/// </summary>
public sealed class RefundService : IRefundService
{
    /// <summary>
    /// Shared services used throughout: store, settings, auth, session, current user, numbering,
    /// audit, events and business-date calculation.
    /// </summary>
    private readonly ServiceCore _core;
    private readonly IStockEngine _stock;

    public RefundService(ServiceCore core, IStockEngine stock)
    {
        _core = core;
        _stock = stock;
    }

    /// <summary>
    /// Pure calculation that does not change the order, so RefundAsync can reuse it inside its
    /// transaction. It throws when a line id is unknown or the line is not active, or when a
    /// quantity exceeds what is still refundable.
    /// </summary>
    public RefundPreview Preview(Order order, IReadOnlyDictionary<Guid, decimal> lines, bool includeDeliveryFee, decimal deliveryFeeRefunded)
    {
        // Passed to RefundAmount, so line amounts and tax are rounded the same way as the original
        // order.
        var decimals = _core.Decimals;
        var refundLines = new List<RefundLine>();
        // Non-positive quantities are silently skipped here; RefundAsync rejects them before it
        // calls Preview.
        foreach (var (lineId, quantity) in lines.Where(l => l.Value > 0))
        {
            var item = order.Items.FirstOrDefault(i => i.Id == lineId && i.Status == OrderLineStatus.Active)
                ?? throw new NotFoundException("OrderItem");
            if (quantity > item.RefundableQuantity)
                throw new BusinessException("Err.Refund.Quantity", item.NameEn, item.RefundableQuantity);

            var (amount, tax) = OrderCalculator.RefundAmount(item, quantity, decimals);
            refundLines.Add(new RefundLine
            {
                OrderItemId = item.Id,
                NameEn = item.DisplayName(false),
                NameAr = item.DisplayName(true),
                Quantity = quantity,
                Amount = amount,
                TaxAmount = tax,
            });
        }

        // The fee includes delivery tax only for tax-exclusive orders, less what was already
        // refunded, and never goes below zero. Example: fee 10, tax 1.5, tax-exclusive, 4 already
        // refunded gives 7.5; with 12 already refunded it gives 0.
        var deliveryFee = includeDeliveryFee
            ? Math.Max(0, order.DeliveryFee + (order.TaxInclusive ? 0 : order.DeliveryTax) - deliveryFeeRefunded)
            : 0;

        // Amount includes the delivery portion, but Tax sums only the line taxes, so delivery tax
        // never appears in Tax.
        return new RefundPreview(
            Amount: refundLines.Sum(l => l.Amount) + deliveryFee,
            Tax: refundLines.Sum(l => l.TaxAmount),
            DeliveryFee: deliveryFee,
            Lines: refundLines);
    }

    /// <summary>
    /// Delivery-fee portion already refunded on this order, across every refund row. Computed
    /// rather than stored, so History shows the true remaining fee.
    /// </summary>
    public async Task<decimal> DeliveryFeeRefundedAsync(Guid orderId, CancellationToken ct = default)
    {
        // Reads outside any transaction; RefundAsync recomputes the same sum inside its own
        // transaction.
        var refunds = await _core.Store.QueryAsync<Refund>(r => r.OrderId == orderId, ct);
        return refunds.Sum(r => r.DeliveryFeeAmount);
    }

    // ------------------------------------------------------------------ refund

    public async Task<RefundResult> RefundAsync(RefundRequest request, ApprovalToken? approval = null, CancellationToken ct = default)
    {
        // All request checks run before any store access. A key shorter than 8 characters is
        // rejected.
        if (string.IsNullOrWhiteSpace(request.IdempotencyKey) || request.IdempotencyKey.Length < 8)
            throw new BusinessException("Err.Payment.Key");
        if (string.IsNullOrWhiteSpace(request.ReasonCode))
            throw new BusinessException("Err.Reason.Required");
        // An empty line set is allowed when the delivery fee is included. If that fee is already
        // fully refunded, the preview amount is 0 and the request is rejected further down.
        if (request.Lines.Count == 0 && !request.IncludeDeliveryFee)
            throw new BusinessException("Err.Refund.NothingSelected");
        if (request.Lines.Values.Any(q => q <= 0))
            throw new BusinessException("Err.Order.Quantity");

        // The method must exist and be active in the current settings. Loyalty redemption can
        // never be the refund method.
        var settings = _core.Settings.Current<PaymentMethodsSettings>();
        var method = settings.Methods.FirstOrDefault(m => m.Code == request.MethodCode && m.IsActive)
            ?? throw new BusinessException("Err.Payment.Method");
        if (method.Kind == PaymentKind.Loyalty)
            throw new BusinessException("Err.Refund.LoyaltyMethod");

        var result = await _core.Store.TransactAsync(async tx =>
        {
            // Idempotency first: same key ⇒ same answer, even if the UI retried a stale request.
            var prior = (await tx.QueryAsync<Refund>(r => r.IdempotencyKey == request.IdempotencyKey)).FirstOrDefault();
            if (prior != null)
            {
                // The replayed result describes the prior refund and that refund's own order.
                // AlreadyProcessed stops events from being published again.
                var priorOrder = await tx.GetRequiredAsync<Order>(prior.OrderId);
                return new RefundResult(prior, priorOrder, AlreadyProcessed: true);
            }

            var order = await tx.GetRequiredAsync<Order>(request.OrderId);
            // Only paid orders that are not voided can be refunded.
            if (order.PaymentState != PaymentState.Paid || order.Status is OrderStatus.Voided)
                throw new BusinessException("Err.Refund.NotPaid");
            if (order.RefundState == RefundState.Full)
                throw new BusinessException("Err.Refund.AlreadyFull");

            var existingRefunds = await tx.QueryAsync<Refund>(r => r.OrderId == order.Id);
            // Summed inside the transaction so that the fee cap in Preview and the full-refund
            // test below use the same figure.
            var feeRefunded = existingRefunds.Sum(r => r.DeliveryFeeAmount);

            var preview = Preview(order, request.Lines, request.IncludeDeliveryFee, feeRefunded);
            if (preview.Amount <= 0) throw new BusinessException("Err.Refund.NothingSelected");
            // Example: paid 100 with 30 already refunded leaves 70, so a preview of 75 throws with
            // 70 as the argument.
            if (preview.Amount > order.PaidAmount - order.RefundedAmount)
                throw new BusinessException("Err.Refund.Exceeds", order.PaidAmount - order.RefundedAmount);

            // Cash refunds need an open drawer on this terminal (cash leaves the till).
            var shift = (await tx.QueryAsync<CashShift>(s => (int)s.Status == (int)ShiftStatus.Open && s.TerminalId == _core.Session.TerminalId))
                .FirstOrDefault();
            // The open shift is looked up for every method, so a non-cash refund still records
            // ShiftId when a drawer happens to be open.
            if (method.Kind == PaymentKind.Cash && shift is null)
                throw new BusinessException("Err.Shift.NotOpen");

            // Authority. A refund requires `refund.execute`; a return that
            // touches stock additionally demands `return.execute`.
            var outcome = _core.Auth.Require(approval, "refund.execute",
                request.ReturnToStock ? "return.execute" : null);

            // Falls back to the reason code when no free-text reason is given.
            var reason = string.IsNullOrWhiteSpace(request.Reason) ? request.ReasonCode : request.Reason.Trim();
            var refund = new Refund
            {
                Number = await _core.Numbers.NextAsync(tx, "refund"),
                OrderId = order.Id,
                OrderNumber = order.Number,
                BusinessDate = _core.BusinessDate(tx.Now),
                Lines = preview.Lines.ToList(),
                Amount = preview.Amount,
                TaxAmount = preview.Tax,
                DeliveryFeeAmount = preview.DeliveryFee,
                MethodCode = method.Code,
                Kind = method.Kind,
                MethodNameEn = method.NameEn,
                MethodNameAr = method.NameAr,
                ReasonCode = request.ReasonCode,
                Reason = reason,
                ReturnedToStock = request.ReturnToStock,
                RequestedBy = _core.User.UserId,
                RequestedByName = _core.User.FullName,
                AuthorizedBy = outcome?.ApproverId,
                AuthorizedByName = outcome?.ApproverName,
                AuthMethod = outcome?.Method.ToString(),
                ShiftId = shift?.Id,
                IdempotencyKey = request.IdempotencyKey,
            };

            // First always finds a match because Preview built every line from an active item of
            // this order.
            foreach (var refundLine in refund.Lines)
            {
                var item = order.Items.First(i => i.Id == refundLine.OrderItemId);
                item.RefundedQuantity += refundLine.Quantity;
                item.RefundedAmount += refundLine.Amount;
            }
            order.RefundedAmount += refund.Amount;
            // Full means every active item has nothing left to refund and the delivery fee is zero
            // or covered, or the refunded amount has reached the paid amount. Example: all items
            // returned but a fee of 10 with only 4 refunded gives Partial.
            var fullyRefunded = order.ActiveItems.All(i => i.RefundableQuantity <= 0)
                                && (order.DeliveryFee == 0 || feeRefunded + refund.DeliveryFeeAmount >= order.DeliveryFee);
            order.RefundState = fullyRefunded || order.RefundedAmount >= order.PaidAmount
                ? RefundState.Full : RefundState.Partial;
            order.AddEvent(order.RefundState == RefundState.Full ? "FullyRefunded" : "PartiallyRefunded",
                tx.Now, _core.User.UserId, _core.User.Username, OrderNote.Of("Refund", refund.Number, OrderNote.Money(refund.Amount)));

            // Called for every refund. The refund passed in carries ReturnedToStock, taken from
            // the request.
            await _stock.ReturnRefundAsync(tx, order, refund);

            // Reversal claws back earned points cumulatively — partial refunds never stack.
            if (order.CustomerId is { } customerId)
            {
                Customer? customer = await tx.GetAsync<Customer>(customerId);
                if (customer != null)
                {
                    if (order.LoyaltyPointsEarned > 0 && order.Total > 0)
                    {
                        // Runs before this refund is inserted, so the sum covers only earlier
                        // refunds. Example: 100 points earned, total 200, refunded 50: the target
                        // is floor(100 × 0.25) = 25, and with 10 already reversed, 15 are taken
                        // now.
                        var priorReversed = (await tx.QueryAsync<Refund>(r => r.OrderId == order.Id))
                            .Sum(r => r.LoyaltyPointsReversed);
                        var target = order.RefundState == RefundState.Full
                            ? order.LoyaltyPointsEarned
                            : (int)Math.Floor(order.LoyaltyPointsEarned * (order.RefundedAmount / order.Total));
                        // Capped at the customer's current balance, so the balance never goes
                        // negative.
                        var toReverse = Math.Min(Math.Max(0, target - priorReversed), customer.LoyaltyPoints);
                        if (toReverse > 0)
                        {
                            await Loyalty.PostAsync(tx, _core, customer, order, -toReverse,
                                LoyaltyTransactionType.Reverse, 0, refund.Number);
                            refund.LoyaltyPointsReversed = toReverse;
                        }
                    }
                    // Spending drops by the whole refund amount, delivery fee included, and stays
                    // at or above zero.
                    customer.TotalSpent = Math.Max(0, customer.TotalSpent - refund.Amount);
                    tx.Update(customer);
                }
            }

            // Inserted last so that LoyaltyPointsReversed, set above, is saved with the refund.
            tx.Insert(refund);
            tx.Update(order);
            // Written in the same transaction, so the audit entry and the refund are stored
            // together. The action is Return when stock is returned and Refund otherwise.
            await _core.Audit.WriteAsync(tx, new AuditEntry(request.ReturnToStock ? "Return" : "Refund")
            {
                EntityType = nameof(Refund),
                EntityId = refund.Id,
                EntityRef = $"{refund.Number} / {order.Number}",
                Description = $"{refund.MethodNameEn} {refund.Amount}: {string.Join(", ", refund.Lines.Select(l => $"{l.Quantity:0.##} x {l.NameEn}"))}" +
                              (refund.DeliveryFeeAmount > 0 ? $", delivery fee {refund.DeliveryFeeAmount}" : "") +
                              $" | requested by {_core.User.Username}",
                Reason = reason,
                Approval = outcome,
            });

            // The drawer flag comes from the method's configuration, not from the refund amount or
            // kind.
            return new RefundResult(refund, order, method.OpensDrawer);
        }, ct);

        // Published only after the transaction returns, so listeners see stored data. StockChanged
        // is sent only for returns to stock.
        if (!result.AlreadyProcessed)
        {
            _core.Events.Publish(new OrderChanged(result.Order.Id, result.Order.Number));
            if (request.ReturnToStock) _core.Events.Publish(new StockChanged());
        }
        return result;
    }

    // ------------------------------------------------------------------ read

    public async Task<List<Refund>> GetRefundsAsync(Guid orderId, CancellationToken ct = default)
        => (await _core.Store.QueryAsync<Refund>(r => r.OrderId == orderId, ct)).OrderBy(r => r.CreatedAt).ToList();

    /// <summary>Refund/return history in a date range — for reports and the returns screen.</summary>
    public async Task<List<Refund>> SearchAsync(DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        // Either orders.view or reports.view is accepted. The date range includes both ends, and
        // results come newest first.
        if (!_core.Auth.Has("orders.view")) _core.Auth.Demand("reports.view");
        return (await _core.Store.QueryAsync<Refund>(r => r.BusinessDate >= from && r.BusinessDate <= to, ct))
            .OrderByDescending(r => r.CreatedAt).ToList();
    }
}
