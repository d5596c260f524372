/*
 * Properties are init-only, so values are fixed once an object initializer sets them.
 */
using GalreVik.Domain.Purchasing;

namespace GalreVik.Application.Purchasing;

public sealed class InvoiceRequest
{
    public Guid SupplierId { get; init; }
    public DateOnly Date { get; init; }
    public DateOnly? DueDate { get; init; }
    public decimal Discount { get; init; }
    public decimal Tax { get; init; }
    /// <summary>
    /// With no default, Notes stays null when omitted, unlike the empty-string supplier invoice
    /// number.
    /// </summary>
    public string Notes { get; init; }
    public string SupplierInvoiceNumber { get; init; } = "";
    /// <summary>
    /// Both lists default to empty, so omitting them never leaves them null.
    /// </summary>
    public List<Guid> GoodsReceiptIds { get; init; } = [];
    public List<PurchaseLine> Lines { get; init; } = [];
}
