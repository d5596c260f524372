/*
 * Lists stock adjustments as a page built on ListPageVm: the constructor declares the columns, and
 * FetchAsync loads the rows from the inventory service. The "stock.adjust" permission is checked
 * only once, when the page is built. If it is held, four actions are added, one for the stock
 * count and three for stock moves. Each action opens its dialog and reloads the list only when the
 * dialog returns true.
 */
using System.Linq;
using GalreVik.App.Infrastructure;
using GalreVik.Application.Inventory;
using GalreVik.Application.Security;
using GalreVik.Domain.Inventory;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>سجلّ حركات المخزون — الجرد اليدوي وتحويلات التخزين لأسباب غير بيع وشراء.</summary>
public sealed class AdjustmentsVm : ListPageVm<StockAdjustment>
{
    private readonly IInventoryService _inventory;

    public AdjustmentsVm(IInventoryService inventory, IAuthorizationService authz)
    {
        _inventory = inventory;
        Columns.Add(Col("Col.Date", a => Fmt.DateTime(a.CreatedAt), 140));
        Columns.Add(Col("Col.Number", a => a.Number, 110));
        // Transfers show the transfer label joined to their TransferLocation by a middle dot;
        // every other row shows the plain adjustment label.
        Columns.Add(Col("Col.Type", a => a.IsTransfer ? $"{L.T("Inv.Transfer")} · {a.TransferLocation}" : L.T("Inv.Adjustment"), 180));
        // Each line becomes its name plus the difference, joined by an Arabic comma. An explicit
        // "+" is added only when Difference is above zero, so a difference of 3 shows as "+3" and
        // zero gets no sign.
        Columns.Add(Col("Col.Items", a => string.Join("، ", a.Lines.Select(l => $"{l.ItemName} {(l.Difference > 0 ? "+" : "")}{Fmt.Qty(l.Difference)}")), 0, true));
        Columns.Add(Col("Col.Reason", a => a.Reason, 160));
        Columns.Add(Col("Col.User", a => a.UserName, 120));
        Columns.Add(Col("Col.Value", a => Fmt.Money(a.ValueChange), 100, align: CellAlign.End));

        // Without this permission the page still lists adjustments but offers no actions.
        if (authz.Has("stock.adjust"))
        {
            Action("Inv.StockCount", "\uE8EF", async () =>
            {
                // Items are fetched each time the action runs, so the count dialog starts from the
                // current quantities.
                var items = await _inventory.GetItemsAsync();
                var dlg = await StockCountDialogVm.CreateAsync(items);
                // A false or null result leaves the list as it was.
                if (await Ui.ShowAsync(dlg) is true) await LoadAsync();
            }, primary: true);
            Action("Inv.ManualEntry", "\uE710", async () =>
            {
                var dlg = await StockMoveDialogVm.CreateAsync(StockMoveKind.Manual);
                if (await Ui.ShowAsync(dlg) is true) await LoadAsync();
            });
            Action("Inv.TransferIn", "\uE896", async () =>
            {
                var dlg = await StockMoveDialogVm.CreateAsync(StockMoveKind.TransferIn);
                if (await Ui.ShowAsync(dlg) is true) await LoadAsync();
            });
            Action("Inv.TransferOut", "\uE898", async () =>
            {
                var dlg = await StockMoveDialogVm.CreateAsync(StockMoveKind.TransferOut);
                if (await Ui.ShowAsync(dlg) is true) await LoadAsync();
            });
        }
    }

    public override string TitleKey => "Inv.Adjustments";
    protected override async Task<IEnumerable<StockAdjustment>> FetchAsync() => await _inventory.GetAdjustmentsAsync();
}
