/*
 * Single entry point for finishing a sale. It takes the same PaymentRequest type as
 * IPaymentService.PayAsync and returns one CheckoutResult.
 */
using GalreVik.Application.Payments;

namespace GalreVik.Application.Printing;

/// <summary>
/// The charge path (V12 §2.3, §7.1, DEVIATIONS §12): settle the order FIRST (authority rules
/// stay in the payment workflow, which re-reads the order's state), then — and only for measured
/// cash — open the drawer, then print the receipts. Printer trouble never rolls the money back;
/// it is returned as per-output results with pending jobs retained (V12 §7.2).
/// </summary>
public interface ICheckoutService
{
    Task<CheckoutResult> CompleteAsync(PaymentRequest request, CancellationToken ct = default);
}
