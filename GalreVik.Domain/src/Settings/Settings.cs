/*
 * Lists setting choices for the NFC reader, currency symbol placement, table state after payment
 * and receipt language, and names the number sequences. As first members, Disabled, After,
 * Cleaning and Interface are the defaults of their enums.
 */
namespace GalreVik.Domain.Settings;

public enum NfcReaderMode { Disabled, PcSc, KeyboardWedge, Simulation }
public enum SymbolPosition { After, Before }
public enum TableAfterPayment { Cleaning, Available }
public enum ReceiptLanguage { Interface, Arabic, English, Both }

/// <summary>
/// The names of every number sequence the application hands out.
/// </summary>
public static class Sequences
{
    /// <summary>
    /// Unlike the other constant classes, these values are lowercase with underscores and differ
    /// from their member names.
    /// </summary>
    public const string Order = "order";
    public const string Refund = "refund";
    public const string PurchaseOrder = "purchase_order";
    public const string GoodsReceipt = "goods_receipt";
    public const string PurchaseInvoice = "purchase_invoice";
    public const string PurchaseReturn = "purchase_return";
    public const string Expense = "expense";
    public const string Waste = "waste";
    public const string Shift = "shift";
    public const string Adjustment = "adjustment";
    public const string DayClose = "day_close";
    public const string Transfer = "transfer";
    public const string Audit = "audit";
}
