/*
 * Models the purchasing documents: orders, goods receipts, invoices with embedded supplier
 * payments, and returns. It also defines the supplier master record and the PurchaseLine type that
 * all four documents share. Documents reference each other by Guid ids plus copied numbers and
 * names. A receipt points to its order and invoice, an invoice lists its receipt ids, and a return
 * points to its invoice. Apart from Balance, every amount and status here is a stored value, and
 * whatever posts a document has to keep those values consistent with the lines and payments.
 */
using GalreVik.Domain.Common;

namespace GalreVik.Domain.Purchasing;

/// <summary>
/// A purchase order records the INTENT to buy: nothing is physically in the
/// warehouse yet. A draft can be amended, approved, or cancelled. Receiving is what
/// actually changes stock and accounting — which is handled on the goods receipt,
/// so the order itself is purely a procurement document.
/// </summary>
public sealed class PurchaseOrder : Entity
{
    /// <summary>
    /// A free-form string; no format or uniqueness check is applied here.
    /// </summary>
    public string Number { get; set; } = "";

    public Guid SupplierId { get; set; }
    /// <summary>
    /// Stored next to SupplierId. Nothing here ties it back to the Supplier record, so editing the
    /// supplier does not change it.
    /// </summary>
    public string SupplierName { get; set; } = "";
    public string? SupplierNameAr { get; set; }

    public DateOnly Date { get; set; }
    public DateOnly? ExpectedDate { get; set; }

    public PurchaseOrderStatus Status { get; set; }

    /// <summary>
    /// Stored as given; it is not summed from Lines here.
    /// </summary>
    public decimal Total { get; set; }
    public string? Notes { get; set; }

    /// <summary>
    /// Uses the same PurchaseLine type as receipts, invoices and returns. On an order line,
    /// ReceivedQuantity against Quantity is what the Partial and Received statuses describe.
    /// </summary>
    public List<PurchaseLine> Lines { get; set; } = [];
}

/// <summary>Goods physically arrived against an optional order. Increases stock.</summary>
public sealed class GoodsReceipt : Entity
{
    public string Number { get; set; } = "";

    /// <summary>
    /// Null for a receipt that was not made against an order. In that case PurchaseOrderNumber is
    /// normally null too, though nothing here enforces that.
    /// </summary>
    public Guid? PurchaseOrderId { get; set; }
    public string? PurchaseOrderNumber { get; set; }

    public Guid SupplierId { get; set; }
    public string SupplierName { get; set; } = "";
    public string? SupplierNameAr { get; set; }

    public DateOnly Date { get; set; }
    public string? SupplierInvoiceNumber { get; set; }

    public decimal Total { get; set; }

    public Guid ReceivedBy { get; set; }
    public string ReceivedByName { get; set; } = "";

    /// <summary>
    /// The invoice holds the reverse link in GoodsReceiptIds, so both sides have to be updated
    /// together to stay in agreement.
    /// </summary>
    public Guid? PurchaseInvoiceId { get; set; }

    public string? Notes { get; set; }

    public List<PurchaseLine> Lines { get; set; } = [];
}

public enum PurchaseOrderStatus
{
    /// <summary>
    /// As the zero value, Draft is also the Status of a newly constructed order. The explicit
    /// numbers fix each member's integer value.
    /// </summary>
    Draft = 0,
    /// <summary>Approved for the supplier; still no stock movement.</summary>
    Ordered = 1,
    /// <summary>Some quantity physically received against the order.</summary>
    Partial = 2,
    /// <summary>All ordered quantity received.</summary>
    Received = 3,
    Cancelled = 4,
}

public sealed class PurchaseInvoice : Entity
{
    public string Number { get; set; } = "";
    /// <summary>
    /// Required, defaulting to an empty string, whereas the same field on GoodsReceipt is optional.
    /// </summary>
    public string SupplierInvoiceNumber { get; set; } = "";

    public Guid SupplierId { get; set; }
    public string SupplierName { get; set; } = "";
    public string? SupplierNameAr { get; set; }

    public DateOnly Date { get; set; }
    public DateOnly? DueDate { get; set; }

    /// <summary>
    /// Subtotal, Discount, Tax and Total are independent stored values; no formula links them here.
    /// </summary>
    public decimal Subtotal { get; set; }
    public decimal Discount { get; set; }
    public decimal Tax { get; set; }
    public decimal Total { get; set; }

    public decimal PaidAmount { get; set; }
    /// <summary>
    /// Clamped at zero. A Total of 1000 with 400 paid gives 600, while 1200 paid gives 0, not -200,
    /// so an overpayment does not show in Balance.
    /// </summary>
    public decimal Balance => Math.Max(0m, Total - PaidAmount);

    /// <summary>Derived from <see cref="PaidAmount"/> and <see cref="DueDate"/>.</summary>
    public SupplierPaymentStatus PaymentStatus { get; set; }

    /// <summary>
    /// Whether this invoice posted stock directly (as-is invoice) rather than
    /// referencing goods receipts.
    /// </summary>
    public bool ReceivedStock { get; set; }

    public bool IsCancelled { get; set; }

    public string? Notes { get; set; }

    /// <summary>
    /// Receipt ids only. Receipt contents are not copied here, so Lines is separate from the linked
    /// receipts' lines.
    /// </summary>
    public List<Guid> GoodsReceiptIds { get; set; } = [];
    public List<PurchaseLine> Lines { get; set; } = [];
    /// <summary>
    /// PaidAmount is a separate stored field; nothing here sums these payments into it.
    /// </summary>
    public List<SupplierPayment> Payments { get; set; } = [];
}

public enum SupplierPaymentStatus
{
    /// <summary>
    /// Unpaid is the zero value, so a new invoice starts as Unpaid.
    /// </summary>
    Unpaid = 0,
    Partial = 1,
    Paid = 2,
    /// <summary>Past the due date with a balance outstanding.</summary>
    Overdue = 3,
}

/// <summary>One payment against a purchase invoice, possibly in several parts.</summary>
public sealed class SupplierPayment
{
    /// <summary>
    /// Assigned a fresh Guid every time the object is constructed.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateOnly Date { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// A free string, not an enum, so any method name is accepted here.
    /// </summary>
    public string Method { get; set; } = "";
    public string? Reference { get; set; }

    public Guid UserId { get; set; }
    public string UserName { get; set; } = "";

    /// <summary>
    /// Whether this left the cash drawer. A bank/card payment reduces the
    /// supplier balance without affecting the drawer.
    /// </summary>
    public bool PaidFromDrawer { get; set; }
}

/// <summary>Goods handed back to a supplier. Decreases stock and the supplier balance.</summary>
public sealed class PurchaseReturn : Entity
{
    public string Number { get; set; } = "";

    public Guid SupplierId { get; set; }
    public string SupplierName { get; set; } = "";
    public string? SupplierNameAr { get; set; }

    public DateOnly Date { get; set; }

    /// <summary>
    /// Null for a return not tied to a specific invoice. The invoice number beside it is a copy.
    /// </summary>
    public Guid? PurchaseInvoiceId { get; set; }
    public string? PurchaseInvoiceNumber { get; set; }

    public List<PurchaseLine> Lines { get; set; } = [];

    /// <summary>
    /// Stored, not computed from Lines.
    /// </summary>
    public decimal Total { get; set; }

    public string Reason { get; set; } = "";
    public Guid UserId { get; set; }
    public string UserName { get; set; } = "";
}

public sealed class PurchaseLine
{
    /// <summary>
    /// Assigned a fresh Guid on construction, so lines copied between documents get new ids unless
    /// the id is copied explicitly.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid ItemId { get; set; }

    /// <summary>Snapshot, so renaming an item later does not rewrite history.</summary>
    public string ItemName { get; set; } = "";
    public string UnitCode { get; set; } = "";

    public decimal Quantity { get; set; }

    /// <summary>
    /// Starts at 0. Nothing here stops it from exceeding Quantity.
    /// </summary>
    public decimal ReceivedQuantity { get; set; }

    public decimal UnitCost { get; set; }

    /// <summary>Captured at the purchase that brought the batch in, when it is tracked.</summary>
    public DateOnly? ExpiryDate { get; set; }
    public string? BatchNo { get; set; }

    /// <summary>
    /// Not computed here from Quantity and UnitCost, so whoever builds the line sets it.
    /// </summary>
    public decimal Total { get; set; }
}

/// <summary>
/// A supplier the business buys from. Distinct from a <see cref="GalreVik.Domain.Customers.Customer"/>:
/// the two sides of the ledger are wholly separate, and a real-world party may be both
/// at once (you sell to a wholesaler who also supplies you).
/// </summary>
public sealed class Supplier : Entity, IActivatable, IBilingualName
{
    /// <summary>
    /// Both names default to an empty string, and IsActive defaults to true.
    /// </summary>
    public string NameEn { get; set; } = "";
    public string NameAr { get; set; } = "";
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? ContactPerson { get; set; }
    public string? Notes { get; set; }
    public bool IsActive { get; set; } = true;
}
