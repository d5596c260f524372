/*
 * Lists goods receipts with their order number, supplier invoice number and whether each has been
 * invoiced, and adds direct receipt and invoice-from-receipts actions according to the user's
 * permissions. Both actions reload the list only when their dialog returns true.
 */
using GalreVik.App.Infrastructure;
using GalreVik.Application.Purchasing;
using GalreVik.Application.Security;
using GalreVik.Domain.Purchasing;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>استلامات البضاعة: استلام مباشر وإنشاء فاتورة شراء من الاستلامات</summary>
public sealed class GoodsReceiptsVm : ListPageVm<GoodsReceipt>
{
    private readonly IPurchasingService _purchasing;

    public GoodsReceiptsVm(IPurchasingService purchasing, IAuthorizationService authz)
    {
        _purchasing = purchasing;
        Columns.Add(Col("Col.Number", r => r.Number, 110, false, CellAlign.Start, null, true));
        Columns.Add(Col("Col.Date", r => Fmt.Date(r.Date), 100));
        Columns.Add(Col("Col.Supplier", r => L.Name(r.SupplierName, r.SupplierNameAr), 0));
        Columns.Add(Col("Pur.Order", r => r.PurchaseOrderNumber, 100));
        Columns.Add(Col("Pur.SupplierInvoice", r => r.SupplierInvoiceNumber, 120));
        // Each line is shown as name, quantity and unit code, joined with an Arabic comma, for
        // example "Bolt 5 PCS، Nut 10 PCS", and a receipt with no lines gives an empty cell.
        Columns.Add(Col("Col.Items", r => string.Join("، ", r.Lines.Select(l => $"{l.ItemName} {Fmt.Qty(l.Quantity)} {l.UnitCode}")), 0));
        Columns.Add(Col("Col.Total", r => Fmt.Money(r.Total), 110, align: CellAlign.End));
        // Invoiced depends only on PurchaseInvoiceId, so null shows "No" with a Warn badge and any
        // id shows "Yes" with Ok.
        Columns.Add(Col("Pur.Invoiced", r => L.T(r.PurchaseInvoiceId is null ? "Common.No" : "Common.Yes"), 90,
            badge: r => r.PurchaseInvoiceId is null ? "Warn" : "Ok"));

        if (authz.Has("purchase.receive"))
            Action("Pur.ReceiveDirect", "\uE896", async () =>
            {
                // The receipt dialog is created without an order, so the receipt is not tied to a
                // purchase order.
                if (await Ui.ShowAsync(await PurchaseDocDialogVm.CreateAsync(PurchaseDocKind.Receipt)) is true) await LoadAsync();
            }, primary: true);
        if (authz.Has("purchasing.manage"))
            Action("Pur.CreateInvoice", "\uE8A5", async () =>
            {
                // This is a page action, not a selection action, and its dialog is created with no
                // receipts passed in.
                if (await Ui.ShowAsync(await InvoiceFromReceiptsDialogVm.CreateAsync()) is true) await LoadAsync();
            });
    }

    public override string TitleKey => "Pur.Receipts";
    protected override async Task<IEnumerable<GoodsReceipt>> FetchAsync() => await _purchasing.GetReceiptsAsync();
}
