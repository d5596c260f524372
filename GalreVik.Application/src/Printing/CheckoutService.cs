/*
 * Completes a sale by recording the payment first and then, in order, printing kitchen tickets,
 * printing the receipt and opening the drawer. Each output runs inside SafeAsync, which turns any
 * exception into a logged fallback. Because of this, a printer fault after the payment has
 * committed never surfaces as a checkout failure. Flags on the payment result decide which outputs
 * run, together with the POS settings. A replayed request returns no outputs at all.
 */
using GalreVik.Application.Common;
using GalreVik.Application.Payments;

namespace GalreVik.Application.Printing;

/// <summary>
/// What happened at the printer once a sale was paid, per item.
/// </summary>
/// <remarks>
/// A failing printer must never undo a completed payment, so each output is
/// reported independently rather than as one overall success or failure.
/// </remarks>
public sealed record CheckoutResult(
    PaymentResult Payment,
    OutputResult Receipt,
    OutputResult Drawer,
    IReadOnlyList<OutputResult> Kitchen);

/// <summary>Completes a sale: records the payment, then drives the peripherals.</summary>
public sealed class CheckoutService : ICheckoutService
{
    private readonly ServiceCore _core;
    private readonly Payments.IPaymentService _payments;
    private readonly IPrintService _printing;
    private readonly IDrawerController _drawer;

    public CheckoutService(ServiceCore core, Payments.IPaymentService payments,
                           IPrintService printing, IDrawerController drawer)
    {
        _core = core;
        _payments = payments;
        _printing = printing;
        _drawer = drawer;
    }

    /// <inheritdoc />
    public async Task<CheckoutResult> CompleteAsync(PaymentRequest request,
                                                    CancellationToken ct = default)
    {
        // The payment commits first. Everything after is best-effort: the
        // till stays usable when a printer is switched off.
        var payment = await _payments.PayAsync(request, ct);

        if (payment.AlreadyProcessed)
        {
            // A replayed press of a prior success: do not print or open anything
            // a second time. The sale both happened and was reported then.
            return new CheckoutResult(payment, OutputResult.None, OutputResult.None, []);
        }

        var kitchen = new List<OutputResult>();
        // Tickets print only when the payment produced some and the setting allows it; if printing
        // throws, the [] fallback leaves the list empty rather than holding a failure entry.
        if (payment.KitchenTicketIds.Count > 0 && _core.Pos.PrintKitchenTicketsOnSend)
        {
            // KOTs were already recorded with the payment; print them.
            kitchen.AddRange(await SafeAsync(
                () => _printing.PrintKitchenTicketsAsync(payment.KitchenTicketIds, false, ct),
                []));
        }

        // A partial payment is tracked but not yet a customer transaction.
        var receipt = OutputResult.None;
        if (payment.FullyPaid && _core.Pos.PrintReceiptAfterPayment)
        {
            // If printing throws, the receipt is reported as not configured with the
            // printer-failed key, which keeps an exception distinct from a receipt that was never
            // attempted (None).
            receipt = await SafeAsync(
                () => _printing.PrintReceiptAsync(payment.Order.Id, null, ct),
                OutputResult.NotConfigured("Err.Printer.Failed"));
        }

        var drawer = OutputResult.None;
        // The drawer depends only on the payment's OpenDrawer flag, not on FullyPaid. A partial
        // payment with OpenDrawer set therefore opens the drawer while its receipt stays None.
        if (payment.OpenDrawer)
        {
            drawer = await SafeAsync(
                () => _drawer.OpenForTransactionAsync(ct),
                OutputResult.NotConfigured("Err.Drawer.Failed"));
        }

        // Each output is reported separately, so a caller can show a receipt failure alongside a
        // successful drawer open.
        return new CheckoutResult(payment, receipt, drawer, kitchen);
    }

    /// <summary>
    /// The catch covers every exception type, including cancellation, so a cancelled output also
    /// ends as its fallback and is logged.
    /// </summary>
    private async Task<T> SafeAsync<T>(Func<Task<T>> action, T fallback)
    {
        try
        {
            return await action();
        }
        catch (Exception ex)
        {
            _core.Log.Error("Post-payment output failed", ex);
            return fallback;
        }
    }
}
