/*
 * Purchase order progress and supplier payment states. Draft and Unpaid are the defaults.
 */
namespace GalreVik.Domain.Purchasing;

public enum PurchaseOrderStatus { Draft, Ordered, PartiallyReceived, Received, Cancelled }
public enum SupplierPaymentStatus { Unpaid, PartiallyPaid, Paid }
