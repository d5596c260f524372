using GalreVik.Domain.Orders;
using GalreVik.Domain.Payments;
using GalreVik.Domain.Settings;

namespace GalreVik.Application.Payments;

/// <summary>
/// Payment collection (V12 §2.3, §7.1): ordered payment rows, cash/change rules, immediate
/// settlement, and wallet/arrears paths. The charge is one database transaction: payment rows,
/// the order total and settled amount, stock deduction, and 'completed' (ARCHITECTURE §10).
///
/// Errors: policy and state violations (payment after completion, cash without a session, a
/// due-date rule, an unknown/voided method, a non-positive amount) are
/// <c>BusinessException</c>; permission failures are ownership errors; a
/// collected cash payment with no drawer session is an <c>ApprovalRequiredException</c>.
/// </summary>
public interface IPaymentService
{
    /// <summary>What this register accepts right now: active methods minus cash without an open session,
    /// plus "arrears" for a known customer (V12 §7.3 availability).</summary>
    IReadOnlyList<PaymentMethodDefinition> ActiveMethods();

    /// <summary>
    /// Collect payment(s) and settle the order (V12 §7.1). The order must be `payment_pending` or
    /// `partially_paid`; every line must no longer be 'expected' (a
    /// draft-cart-only order cannot be charged) and, for held orders, within the configured
    /// held-charge age (V12 §2.5 generalized). <see cref="PaymentLineRequest.MethodCode"/> "arrears" records a CUSTOMER
    /// charge; everything else is a TENDER (a payment-type method may not be tendered; a
    /// non-payment-type method — e.g. arrears — may NEVER be tendered). Totals clamp to the order's
    /// outstanding balance; an over-tendered line records its clamped applied amount as
    /// its recorded change; <c>ReferenceNo</c> doubles as a simple receipt reference; the
    /// order due-date input is the first arrears line's, when given.
    /// </summary>
    Task<PaymentResult> PayAsync(PaymentRequest request, CancellationToken ct = default);

    /// <summary>Payments of an order, oldest first (receipt/refund reconciliation).</summary>
    Task<List<Payment>> GetPaymentsAsync(Guid orderId, CancellationToken ct = default);

    /// <summary>
    /// Cancel an in-progress settlement while no physical or customer refund has been issued yet.
    /// Any held drawer-session link authorizes only the held session fact and always requires manager+
    /// authorization; exact drawer cash is replayed underneath it before the order returns to payment
    /// pending.
    /// </summary>
    Task<Order> CancelPaymentAsync(Guid paymentId, string reason, Security.ApprovalToken? approval = null,
        CancellationToken ct = default);
}
