/*
 * Lists purchase orders from the purchasing service in a column grid and, depending on the user's
 * permissions, adds actions that open the order or receipt dialog or change an order's status.
 * Each action reloads the list through LoadAsync only after it succeeds, so the grid shows the
 * service's state after every change. Permissions are checked once, in the constructor, so the set
 * of actions stays fixed for the life of the page.
 */
using GalreVik.App.Infrastructure;
using GalreVik.Application.Purchasing;
using GalreVik.Application.Security;
using GalreVik.Domain.Purchasing;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>دورة أوامر الشراء: مسودة ← مرسل ← (استلام جزئي) ← مستلم/مغلق بها الاستلامات</summary>
public sealed class PurchaseOrdersVm : ListPageVm<PurchaseOrder>
{
    private readonly IPurchasingService _purchasing;

    public PurchaseOrdersVm(IPurchasingService purchasing, IAuthorizationService authz)
    {
        _purchasing = purchasing;
        Columns.Add(Col("Col.Number", o => o.Number, 110, false, CellAlign.Start, null, true));
        Columns.Add(Col("Col.Date", o => Fmt.Date(o.Date), 100));
        Columns.Add(Col("Col.Supplier", o => L.Name(o.SupplierName, o.SupplierNameAr), 0));
        Columns.Add(Col("Pur.Expected", o => o.ExpectedDate is { } d ? Fmt.Date(d) : "", 100));
        Columns.Add(Col("Col.Items", o => o.Lines.Count.ToString(), 70, align: CellAlign.Center));
        Columns.Add(Col("Col.Total", o => Fmt.Money(o.Total), 110, align: CellAlign.End));
        // The badge maps the status to a style key, and any status not named here, draft included,
        // falls through to "Accent".
        Columns.Add(Col("Col.Status", o => L.Enum(o.Status), 140, badge: o => o.Status switch
        {
            PurchaseOrderStatus.Received => "Ok",
            PurchaseOrderStatus.Partial => "Warn",
            PurchaseOrderStatus.Ordered => "Info",
            PurchaseOrderStatus.Cancelled => "Muted",
            _ => "Accent"   // مسودة
        }));

        // Receiving is gated by a separate permission, so a user can receive goods without being
        // able to create, edit or change the status of orders.
        if (authz.Has("purchasing.manage"))
        {
            Action("Pur.NewOrder", "\uE710", async () =>
            {
                // The dialog result is compared with true, so a false or null result skips the
                // reload.
                if (await Ui.ShowAsync(await PurchaseDocDialogVm.CreateAsync(PurchaseDocKind.Order)) is true) await LoadAsync();
            }, primary: true);
            SelectionAction("Common.Edit", "\uE70F", EditAsync);
            // These three actions only pass the target status on, and whether that transition is
            // allowed is left to SetOrderStatusAsync.
            SelectionAction("Pur.MarkOrdered", "\uE73E", o => StatusAsync(o, PurchaseOrderStatus.Ordered));
            SelectionAction("Common.Cancel", "\uE711", o => StatusAsync(o, PurchaseOrderStatus.Cancelled));
            SelectionAction("Pur.Close", "\uE8FB", o => StatusAsync(o, PurchaseOrderStatus.Received));
        }
        if (authz.Has("purchase.receive"))
            SelectionAction("Pur.Receive", "\uE896", async o =>
            {
                // The receipt dialog gets the selected order, unlike the direct receipt on the
                // receipts page, which is opened without one.
                if (await Ui.ShowAsync(await PurchaseDocDialogVm.CreateAsync(PurchaseDocKind.Receipt, o)) is true) await LoadAsync();
            });
    }

    private async Task StatusAsync(PurchaseOrder o, PurchaseOrderStatus status)
    {
        // The list reloads only when RunAsync returns true.
        if (await RunAsync(() => _purchasing.SetOrderStatusAsync(o.Id, status))) await LoadAsync();
    }

    public override string TitleKey => "Pur.Orders";
    protected override async Task<IEnumerable<PurchaseOrder>> FetchAsync() => await _purchasing.GetOrdersAsync();

    protected override async Task EditAsync(PurchaseOrder item)
    {
        // Only drafts can be edited, and any other status shows a message titled with the order
        // number and returns without opening the dialog.
        if (item.Status != PurchaseOrderStatus.Draft)
        {
            await Ui.InfoAsync(item.Number, L.T("Err.Purchase.NotDraft"));
            return;
        }
        if (await Ui.ShowAsync(await PurchaseDocDialogVm.CreateAsync(PurchaseDocKind.Order, item)) is true) await LoadAsync();
    }
}
