/*
 * Declares cash drawer operations: an automatic open tied to cash payments, a manual no-sale open
 * gated by permission and approval, and a test open and status read for the hardware screen.
 */
using GalreVik.Application.Security;

namespace GalreVik.Application.Printing;

/// <summary>Drawer operations (V12 §7.5): automatic open after measured cash payments, and the manual
/// no-sale open — permission- and approval-managed with the reason recorded (security addendum §2.12).</summary>
public interface IDrawerController
{
    /// <summary>Automatic open after a measured cash payment (V12 §2.3, §7.5). Soft-fails: the cash
    /// payment is already booked and the caller decides how to surface a non-success.</summary>
    Task<OutputResult> OpenForTransactionAsync(CancellationToken ct = default);

    /// <summary>
    /// Manual no-sale open. <c>DataAccess:NoSale</c> for a cashier (authorization matrix), with an
    /// <see cref="ApprovalToken"/> + <c>DataAccess:NoSaleApprove</c> for a server; skipped when no
    /// terminal is paired — the attempt is still audited.
    /// </summary>
    Task<OutputResult> OpenManualAsync(string reason, ApprovalToken? approval = null, CancellationToken ct = default);

    /// <summary>
    /// Opens the drawer as a hardware test, with no payment or reason attached. The outcome comes
    /// back as an OutputResult, like the other opens.
    /// </summary>
    Task<OutputResult> TestAsync(CancellationToken ct = default);

    Task<Hardware.DeviceStatus> GetStatusAsync(CancellationToken ct = default);
}
