/*
 * Kinds of purchase document: orders, goods receipts, direct invoices and returns.
 */
namespace GalreVik.App.ViewModels.Pages;

/// <summary>Satın alma belge türleri.</summary>
public enum PurchaseDocKind
{
    Order,        // Sipariş
    Receipt,      // Mal kabul
    DirectInvoice,// Direct Fatura
    Return        // İade
}
