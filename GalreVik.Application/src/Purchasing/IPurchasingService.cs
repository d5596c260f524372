/*
 * Declares the supplier side of the business: suppliers and their statements, purchase orders with
 * explicit status changes, goods receiving, invoices with payments and cancellation, and supplier
 * returns. Receiving brings stock in and returns take it out. Invoices, payments and return
 * credits change what is owed to the supplier.
 */
using GalreVik.Domain.Purchasing;

namespace GalreVik.Application.Purchasing;

/// <summary>Supplier purchasing workflows: suppliers, purchase orders, goods
/// receipts, invoices, payments, returns and yes/no statements. Stock moves only at receiving, through
/// the stock engine.</summary>
public interface IPurchasingService
{
    Task<List<Supplier>> GetSuppliersAsync(bool includeInactive = true, CancellationToken ct = default);
    Task<Supplier> SaveSupplierAsync(Supplier supplier, CancellationToken ct = default);
    Task<SupplierStatement> GetStatementAsync(Guid supplierId, CancellationToken ct = default);

    Task<List<PurchaseOrder>> GetOrdersAsync(CancellationToken ct = default);
    Task<PurchaseOrder> SaveOrderAsync(PurchaseOrder order, CancellationToken ct = default);
    Task<PurchaseOrder> SetOrderStatusAsync(Guid orderId, PurchaseOrderStatus status,
        CancellationToken ct = default);

    Task<List<GoodsReceipt>> GetReceiptsAsync(CancellationToken ct = default);
    /// <summary>
    /// Takes a ReceiveRequest and returns the GoodsReceipt. This is the point where purchased stock
    /// enters inventory.
    /// </summary>
    Task<GoodsReceipt> ReceiveAsync(ReceiveRequest request, CancellationToken ct = default);

    Task<List<PurchaseInvoice>> GetInvoicesAsync(CancellationToken ct = default);
    /// <summary>
    /// Invoices are built from an InvoiceRequest. After that, this interface changes them only
    /// through AddPaymentAsync and CancelInvoiceAsync.
    /// </summary>
    Task<PurchaseInvoice> CreateInvoiceAsync(InvoiceRequest request, CancellationToken ct = default);

    /// <summary>Pay (or refund) a supplier; a drawer payment/refund is a movement of the open session and
    /// needs no extra gate.</summary>
    Task<PurchaseInvoice> AddPaymentAsync(Guid invoiceId, decimal amount, string method, string? reference,
        bool fromDrawer, CancellationToken ct = default);

    /// <summary>
    /// Cancelling requires a reason string.
    /// </summary>
    Task<PurchaseInvoice> CancelInvoiceAsync(Guid invoiceId, string reason, CancellationToken ct = default);

    Task<List<PurchaseReturn>> GetReturnsAsync(CancellationToken ct = default);

    /// <summary>Supplier return: stock leaves at the original unit cost; the credit lowers the payable.</summary>
    Task<PurchaseReturn> CreateReturnAsync(Guid supplierId, Guid? invoiceId,
        List<PurchaseLine> lines, string reason, CancellationToken ct = default);
}
