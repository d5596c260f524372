/*
 * Defines the purchasing data shapes: a supplier statement that bundles totals with the related
 * documents, and a request to receive goods.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Application.Reports;
using GalreVik.Domain.Common;
using GalreVik.Domain.Inventory;
using GalreVik.Domain.Purchasing;

namespace GalreVik.Application.Purchasing;
/// <summary>
/// Holds four amounts and four document lists side by side, and nothing here derives Balance from
/// the other amounts.
/// </summary>
public sealed record SupplierStatement(Supplier Supplier, decimal Invoiced, decimal Paid, decimal Returns, decimal Balance,
    List<PurchaseOrder> Orders, List<GoodsReceipt> Receipts, List<PurchaseInvoice> Invoices, List<PurchaseReturn> ReturnsList);

/// <summary>
/// Solicitud para recepcionar mercancía: directamente contra un proveedor (sin orden previa)
/// o contra una O/C pendiente.
/// </summary>
public sealed class ReceiveRequest
{
    /// <summary>null = recepción directa contra proveedor (sin orden de compra previa).</summary>
    public Guid? PurchaseOrderId { get; init; }
    /// <summary>Sólo para recepciones directas.</summary>
    public Guid SupplierId { get; init; }
    public DateOnly Date { get; init; }
    public string? SupplierInvoiceNumber { get; init; }
    public string? Notes { get; init; }
    /// <summary>
    /// Starts as an empty list, so a request built without lines has zero lines rather than null.
    /// </summary>
    public List<PurchaseLine> Lines { get; init; } = [];
}
