/*
 * Takes one or more tenders against an order and settles them in a single store transaction, then
 * publishes change events once it has committed. PayAsync checks each line against the configured
 * payment methods before any database work. Inside the transaction it replays an earlier request
 * with the same key, checks the order, shift and business day, inserts one Payment row per line
 * and updates PaidAmount. When the order reaches its total, it also sends unsent items, deducts
 * stock, settles loyalty points and frees tables. CancelPaymentAsync marks a single tender
 * cancelled on an order that is not fully paid and takes its amount and points back off the order.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Application.Audit;
using GalreVik.Application.Common;
using GalreVik.Application.Customers;
using GalreVik.Application.Inventory;
using GalreVik.Application.Kitchen;
using GalreVik.Application.Orders;
using GalreVik.Application.Security;
using GalreVik.Domain.Cash;
using GalreVik.Domain.Common;
using GalreVik.Domain.Customers;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Payments;
using GalreVik.Domain.Settings;
using GalreVik.Domain.Tables;

namespace GalreVik.Application.Payments;

/// <summary>
/// Money is collected here, and this is the one place sales money lands — every
/// method settles through the same transaction, into the same table, for the
/// same columns. Adding a payment method adds a row, not a column.
///
/// Payment also drives the order forward. Paying is what happens between the
/// customer finishing and leaving, so a quick-service order pays, prepares and
/// closes off this same call rather than needing a separate screen.
/// </summary>
public sealed class PaymentService : IPaymentService
{
    /// <summary>
    /// Orders sends unsent items, Stock deducts the sale and Kitchen closes and syncs tickets, and
    /// all three run only on the paid-in-full path of PayAsync.
    /// </summary>
    private readonly ServiceCore Core;
    private readonly OrderService Orders;
    private readonly IStockEngine Stock;
    private readonly KitchenService Kitchen;

    public PaymentService(ServiceCore core, OrderService orders, IStockEngine stock, KitchenService kitchen)
    {
        Core = core; Orders = orders; Stock = stock; Kitchen = kitchen;
    }

    /// <summary>
    /// Returns the methods a till can offer: active ones only, with loyalty methods left out while
    /// loyalty is disabled, sorted by DisplayOrder.
    /// </summary>
    public IReadOnlyList<PaymentMethodDefinition> ActiveMethods()
    {
        var loyaltyEnabled = Core.Settings.Current<LoyaltySettings>().Enabled;
        return Core.Settings.Current<PaymentMethodsSettings>().Methods
            .Where(m => m.IsActive && (m.Kind != PaymentKind.Loyalty || loyaltyEnabled))
            .OrderBy(m => m.DisplayOrder)
            .ToList();
    }

    /// <summary>
    /// Tendered may exceed the amount only for a method with <see
    /// cref="PaymentMethodDefinition.AllowsChange"/>.
    /// </summary>
    public async Task<PaymentResult> PayAsync(PaymentRequest request, CancellationToken ct = default)
    {
        Core.Auth.Demand("payment.take");
        Core.License.DemandSelling();

        // The key becomes the prefix of every inserted payment's own key, so a blank key or one
        // shorter than eight characters is refused before any work starts.
        if (string.IsNullOrWhiteSpace(request.IdempotencyKey) || request.IdempotencyKey.Length < 8)
            throw new BusinessException("Err.Payment.Key");

        var methods = Core.Settings.Current<PaymentMethodsSettings>().Methods;
        var loyaltySettings = Core.Settings.Current<LoyaltySettings>();
        var d = Core.Decimals;

        // Validate before touching the database. Money is committed inside the
        // transaction, so a bad request must be rejected without one.
        var validated = new List<(PaymentLine Line, PaymentMethodDefinition Method)>();
        foreach (var line in request.Lines)
        {
            // A line naming an inactive or unknown code fails the whole request, so no line is
            // ever partly accepted.
            var m = methods.FirstOrDefault(x => x.Code == line.MethodCode && x.IsActive)
                    ?? throw new BusinessException("Err.Payment.Method");
            if (line.Amount <= 0) throw new BusinessException("Err.Payment.Negative");
            // An amount that rounding to Core.Decimals would change is rejected, so stored amounts
            // always stay at the configured precision.
            if (Money.Round(line.Amount, d) != line.Amount) throw new BusinessException("Err.Payment.Precision", d);
            // For a change-giving method, Tendered must cover Amount. For any other method,
            // Tendered may be 0 or exactly Amount, and either way Amount is what gets recorded.
            if (m.AllowsChange)
            {
                if (line.Tendered < line.Amount) throw new BusinessException("Err.Payment.TenderedLow");
            }
            else if (line.Tendered != 0 && line.Tendered != line.Amount)
                throw new BusinessException("Err.Payment.NoChange");
            if (m.RequiresReference && string.IsNullOrWhiteSpace(line.Reference))
                throw new BusinessException("Err.Payment.Reference");

            if (m.Kind == PaymentKind.Loyalty)
            {
                if (!loyaltySettings.Enabled) throw new BusinessException("Err.Payment.Method");
                // Math.Max keeps the floor at one point, so a configured minimum of zero still
                // rejects a line that redeems no points.
                if (line.LoyaltyPoints < Math.Max(1, loyaltySettings.MinRedeemPoints))
                    throw new BusinessException("Err.Loyalty.Minimum", loyaltySettings.MinRedeemPoints);
                // The claimed money must equal exactly what the points are worth, so a client
                // cannot redeem a few points for a larger amount.
                if (Loyalty.ValueOf(line.LoyaltyPoints, loyaltySettings, d) != line.Amount)
                    throw new BusinessException("Err.Loyalty.Value");
            }

            validated.Add((line, m));
        }

        // Declared outside the transaction so that, after it commits, the publish step can tell
        // whether any kitchen tickets were sent.
        var tickets = new List<Guid>();
        var result = await Core.Store.TransactAsync(async tx =>
        {
            // A retried request returns what it already did, nothing twice.
            var prefix = request.IdempotencyKey + ":";
            // Each stored payment key is the request key plus ":" and a line index, so a prefix
            // match finds every row an earlier call with this key inserted.
            var existing = await tx.QueryAsync<Payment>(p => p.IdempotencyKey.StartsWith(prefix));
            if (existing.Count > 0)
            {
                // The replayed result uses the order the stored payments point to, not
                // request.OrderId, and reports no drawer opening and no new tickets.
                var settled = await tx.GetRequiredAsync<Order>(existing[0].OrderId);
                return new PaymentResult(settled, existing, existing.Sum(p => p.Change),
                    settled.PaymentState == PaymentState.Paid, false,
                    Array.Empty<Guid>(), AlreadyProcessed: true);
            }

            var order = await tx.GetRequiredAsync<Order>(request.OrderId);
            // The error tells an already paid order apart from one that is closed or cancelled for
            // another reason.
            if (order.Status is not OrderStatus.Open)
                throw new BusinessException(order.PaymentState == PaymentState.Paid ? "Err.Order.Paid" : "Err.Order.NotOpen");
            if (!order.ActiveItems.Any()) throw new BusinessException("Err.Order.Empty");
            // A delivery order is collected at the door; it needs a customer
            // so there is somewhere to take the cash back to.
            if (order.Type == OrderType.Delivery && order.CustomerId == null &&
                string.IsNullOrWhiteSpace(order.CustomerPhone))
                throw new BusinessException("Err.Delivery.CustomerRequired");

            var shift = (await tx.QueryAsync<CashShift>(s => s.Status == ShiftStatus.Open
                                                         && s.TerminalId == Core.Session.TerminalId)).FirstOrDefault();
            // A shift is needed whenever the POS settings demand one, and always when any line is
            // cash. Non-cash lines without a shift are stored with ShiftId null.
            if (shift is null && (Core.Pos.RequireOpenShift || validated.Any(v => v.Method.Kind == PaymentKind.Cash)))
                throw new BusinessException("Err.Shift.NotOpen");

            // A closed business day that has not been reopened blocks all payments dated to it.
            var businessDate = Core.BusinessDate(tx.Now);
            if (await tx.AnyAsync<DayClose>(c => c.BusinessDate == businessDate && c.ReopenedAt == null))
                throw new BusinessException("Err.Day.Closed");

            // Totals are recalculated under the current pricing rules before the balance is taken,
            // so the balance check never uses a stale total.
            OrderCalculator.Recalculate(order, Core.Settings.PricingRules());
            var balance = order.Total - order.PaidAmount;
            // An empty request is allowed only when nothing is owed. That lets a zero-balance
            // order go down the paid-in-full path with no Payment rows.
            if (validated.Count == 0 && balance > 0) throw new BusinessException("Err.Payment.Empty");

            var paidNow = validated.Sum(v => v.Line.Amount);
            // Example: Total 100 and PaidAmount 40 give a balance of 60. Lines of 30 and 30 pass,
            // while lines adding up to 70 fail with Err.Payment.Exceeds.
            if (paidNow > balance) throw new BusinessException("Err.Payment.Exceeds", balance);

            Customer? customer = order.CustomerId is { } cid ? await tx.GetAsync<Customer>(cid) : null;
            // Points are summed across all loyalty lines so that the balance check and the
            // percentage cap apply to the request as a whole, not to each line separately.
            var redeemed = validated.Where(v => v.Method.Kind == PaymentKind.Loyalty).Sum(v => v.Line.LoyaltyPoints);
            if (redeemed > 0)
            {
                if (customer is null) throw new BusinessException("Err.Loyalty.NoCustomer");
                if (customer.LoyaltyPoints < redeemed) throw new BusinessException("Err.Loyalty.Insufficient");
                // The cap is MaxRedeemPercent of the order total and is compared against the money
                // value of the loyalty lines plus earlier completed loyalty payments on the order,
                // not against the point count.
                var maxValue = Money.Percent(order.Total, loyaltySettings.MaxRedeemPercent, d);
                if (await LoyaltyPaidAsync(tx, order.Id) + validated.Where(v => v.Method.Kind == PaymentKind.Loyalty).Sum(v => v.Line.Amount) > maxValue)
                    throw new BusinessException("Err.Loyalty.MaxPercent", loyaltySettings.MaxRedeemPercent);
            }

            var payments = new List<Payment>();
            var i = 0;
            foreach (var (line, method) in validated)
            {
                // For cash the customer hands over more and gets the change
                // back; what is recorded against the sale is the bill.
                var tendered = method.AllowsChange ? line.Tendered : line.Amount;
                var p = new Payment
                {
                    OrderId = order.Id, OrderNumber = order.Number,
                    MethodCode = method.Code, Kind = method.Kind,
                    MethodNameEn = method.NameEn, MethodNameAr = method.NameAr,
                    Amount = line.Amount, Tendered = tendered,
                    Change = method.AllowsChange ? tendered - line.Amount : 0,
                    Reference = line.Reference?.Trim(),
                    IdempotencyKey = $"{prefix}{i++}",
                    ShiftId = shift?.Id,
                    UserId = Core.User.UserId, UserName = Core.User.FullName,
                    BusinessDate = businessDate,
                    LoyaltyPoints = method.Kind == PaymentKind.Loyalty ? line.LoyaltyPoints : 0,
                    CustomerId = order.CustomerId,
                };
                tx.Insert(p);
                payments.Add(p);
                order.AddEvent("PaymentAdded", tx.Now, Core.User.UserId, Core.User.Username,
                    OrderNote.Of("Payment", OrderNote.Name(method.NameEn, method.NameAr), OrderNote.Money(line.Amount)));

                // The customer is known to be non-null here, because a positive redeemed total
                // already threw when no customer was attached.
                if (p.LoyaltyPoints > 0)
                    await Loyalty.PostAsync(tx, Core, customer!, order, -p.LoyaltyPoints,
                        LoyaltyTransactionType.Redeem, p.Amount);
            }

            // Example: Total 100, PaidAmount 40 and a new 60 give PaidAmount 100, so the order is
            // Paid. A new 20 instead leaves 60, so it is Partial.
            order.PaidAmount += paidNow;
            var paidInFull = order.PaidAmount >= order.Total;
            order.PaymentState = paidInFull ? PaymentState.Paid
                                 : order.PaidAmount > 0 ? PaymentState.PartiallyPaid : PaymentState.Unpaid;
            // An order keeps the first shift that took money on it, and later payments in other
            // shifts do not move it.
            if (!order.ShiftId.HasValue && shift is not null) order.ShiftId = shift.Id;

            if (paidInFull)
            {
                // Paying in advance is exactly when the kitchen should hear the
                // order — there is nothing left to do before handing it over.
                if (Core.Pos.SendUnsentItemsOnPayment)
                    tickets.AddRange((await Orders.SendUnsentAsync(tx, order)).Select(t => t.Id));
                order.Status = OrderStatus.Paid;
                order.PaidAt = tx.Now;
                order.AddEvent("Paid", tx.Now, Core.User.UserId, Core.User.Username, OrderNote.Of("Value", OrderNote.Money(order.Total)));

                // Stock leaves inventory only once the order is fully paid, so partial payments
                // never deduct anything.
                await Stock.DeductSaleAsync(tx, order);

                if (customer is not null)
                {
                    // Points are earned only on the part of the total not paid with points.
                    // Example: Total 100 with 20 redeemed gives a sale of 80 for PointsEarned.
                    var sale = order.Total - await LoyaltyPaidAsync(tx, order.Id);
                    var earned = Loyalty.PointsEarned(sale, loyaltySettings);
                    if (earned > 0)
                    {
                        await Loyalty.PostAsync(tx, Core, customer, order, earned, LoyaltyTransactionType.Earn);
                        order.LoyaltyPointsEarned = earned;
                    }
                    // Spending statistics use the full order total, including any part paid with
                    // points.
                    customer.TotalSpent += order.Total;
                    customer.OrderCount++;
                    customer.LastOrderAt = tx.Now;
                    tx.Update(customer);
                }

                // Paying frees the tables, unless another open order still
                // sits at one of them.
                foreach (var tableId in order.TableIds)
                {
                    var table = await tx.GetAsync<DiningTable>(tableId);
                    // Tables that are missing or not marked Occupied are left as they are.
                    if (table is null || table.Status != TableStatus.Occupied) continue;
                    // A table shared with another Open order stays occupied.
                    if (await tx.AnyAsync<Order>(o => o.Id != order.Id && o.TableIds.Contains(tableId)
                                                      && o.Status == OrderStatus.Open))
                        continue;
                    table.Status = Core.Pos.TableAfterPayment == TableAfterPayment.Available
                        ? TableStatus.Available : TableStatus.Cleaning;
                    table.StatusChangedAt = tx.Now;
                    tx.Update(table);
                }

                // Delivery orders keep their kitchen tickets open, but every fully paid order is
                // still synced to the kitchen on the next line.
                if (Core.Pos.AutoCompleteKitchenOnPayment && order.Type != OrderType.Delivery)
                    await Kitchen.CompleteTicketsInTransactionAsync(tx, order);
                await Kitchen.SyncOrderAsync(tx, order.Id, order);
            }

            // A delivery leaves with whatever is still owed; the driver collects
            // it at the door, so the figure is kept current with the balance.
            if (order.DeliveryId is { } deliveryId &&
                await tx.GetAsync<GalreVik.Domain.Customers.Delivery>(deliveryId) is { } delivery)
            {
                // This runs on partial payments too, so the figure the driver collects always
                // follows the order's remaining balance.
                delivery.AmountToCollect = order.Balance;
                tx.Update(delivery);
            }

            tx.Update(order);

            // Example description: "Cash 37.50 (tendered 50, change 12.50) | paid in full". A
            // partial payment ends with " | balance" and the amount still owed.
            await Core.Audit.WriteAsync(tx, new AuditEntry("Payment")
            {
                EntityType = "Order", EntityId = order.Id, EntityRef = order.Number,
                Description = string.Join(", ", payments.Select(p =>
                        $"{p.MethodNameEn} {p.Amount}" + (p.Change > 0 ? $" (tendered {p.Tendered}, change {p.Change})" : "")))
                    + (paidInFull ? " | paid in full" : $" | balance {order.Balance}"),
            });

            // The drawer opens when any line's method is configured to open it, even if other
            // lines' methods are not.
            return new PaymentResult(order, payments, payments.Sum(p => p.Change), paidInFull,
                validated.Any(v => v.Method.OpensDrawer), tickets, false);
        }, ct);

        // A replayed request publishes nothing, so listeners are not told twice about the same
        // payment.
        if (!result.AlreadyProcessed)
        {
            Core.Events.Publish(new OrderChanged(result.Order.Id, result.Order.Number));
            Core.Events.Publish(new TablesChanged());
            if (tickets.Count > 0)
                Core.Events.Publish(new KitchenChanged(result.Order.Id, result.Order.Number, result.Order.KitchenState));
            Core.Events.Publish(new StockChanged());
        }
        return result;
    }

    /// <summary>The money paid with points on the order by its completed payments.</summary>
    private static async Task<decimal> LoyaltyPaidAsync(IDataTransaction tx, Guid orderId)
        => (await tx.QueryAsync<Payment>(p => p.OrderId == orderId
                                           && p.Status == PaymentStatus.Completed
                                           && p.Kind == PaymentKind.Loyalty)).Sum(p => p.Amount);

    public async Task<List<Payment>> GetPaymentsAsync(Guid orderId, CancellationToken ct = default)
        => (await Core.Store.QueryAsync<Payment>(p => p.OrderId == orderId, ct)).OrderBy(p => p.CreatedAt).ToList();

    /// <summary>
    /// Voiding a payment exists for a wrong amount or method, not for losing
    /// the money. The shift a cash payment landed in has to still be open;
    /// a fully paid order is corrected by a refund instead.
    /// </summary>
    public async Task<Order> CancelPaymentAsync(Guid paymentId, string reason, ApprovalToken? approval = null,
        CancellationToken ct = default)
    {
        // Voiding a tender is refund-grade control: it rewrites what the day's
        // totals say was collected.
        if (string.IsNullOrWhiteSpace(reason)) throw new BusinessException("Err.Reason.Required");

        var order = await Core.Store.TransactAsync(async tx =>
        {
            var payment = await tx.GetRequiredAsync<Payment>(paymentId);
            // Only a Completed payment can be cancelled, so cancelling the same tender twice fails
            // the second time.
            if (payment.Status != PaymentStatus.Completed) throw new BusinessException("Err.Payment.AlreadyCancelled");

            var order = await tx.GetRequiredAsync<Order>(payment.OrderId);
            if (order.PaymentState == PaymentState.Paid) throw new BusinessException("Err.Payment.UseRefund");

            // Approval is checked only after the payment and order have passed their state checks,
            // and the approver, if any, is written on the payment and in the audit.
            var approved = Core.Auth.Require(approval, "payment.cancel");

            // A cash payment whose shift is closed or was never set cannot be cancelled, because
            // that shift's cash total may already have been counted.
            if (payment.Kind == PaymentKind.Cash &&
                !await tx.AnyAsync<CashShift>(s => s.Id == payment.ShiftId && s.Status == ShiftStatus.Open))
                throw new BusinessException("Err.Payment.ShiftClosed");

            payment.Status = PaymentStatus.Cancelled;
            payment.CancelledAt = tx.Now;
            payment.CancelledBy = Core.User.UserId;
            payment.CancelReason = reason.Trim();
            payment.CancelAuthorizedBy = approved?.ApproverId;
            tx.Update(payment);

            // Redeemed points go back to the customer as an Adjusted transaction. This is skipped
            // if the customer record is no longer found.
            if (payment.LoyaltyPoints > 0 && order.CustomerId is { } cid &&
                await tx.GetAsync<Customer>(cid) is { } customer)
                await Loyalty.PostAsync(tx, Core, customer, order, payment.LoyaltyPoints, LoyaltyTransactionType.Adjust, payment.Amount, "payment cancelled");

            order.PaidAmount -= payment.Amount;
            // The order can never end up Paid here, because paid orders were refused above. Stock,
            // tables and kitchen state are not touched.
            order.PaymentState = order.PaidAmount > 0 ? PaymentState.PartiallyPaid : PaymentState.Unpaid;

            order.AddEvent("PaymentCancelled", tx.Now, Core.User.UserId, Core.User.Username,
                OrderNote.Of("PaymentCancelled", OrderNote.Name(payment.MethodNameEn, payment.MethodNameAr), OrderNote.Money(payment.Amount), reason.Trim()));
            tx.Update(order);

            await Core.Audit.WriteAsync(tx, new AuditEntry("PaymentCancelled")
            {
                EntityType = "Order", EntityId = order.Id, EntityRef = order.Number,
                Description = $"{payment.MethodNameEn} {payment.Amount}",
                Reason = reason.Trim(), Approval = approved,
            });

            return order;
        }, ct);

        // Only an order change is published, since nothing else was modified.
        Core.Events.Publish(new OrderChanged(order.Id, order.Number));
        return order;
    }
}
