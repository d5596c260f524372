/*
 * Two view models for supplier bills. InvoiceFromReceiptsDialogVm is built through CreateAsync,
 * which loads all receipts once, keeps the unbilled ones in memory and derives the supplier list
 * from them. Picking a supplier refills the checkable receipt list from that cached set. Save
 * sends the checked ids and the header fields in one create request. PurchaseInvoicesVm defines
 * the list columns and, only for users with the manage permission, the actions; each action that
 * succeeds reloads the list through LoadAsync.
 */
using System.Collections.ObjectModel;
using System.Linq;
using GalreVik.App.Infrastructure;
using GalreVik.Application.Purchasing;
using GalreVik.Application.Security;
using GalreVik.Domain.Purchasing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>
/// Invoice dialog for goods received: pick the supplier, which shows the receipts not yet
/// invoiced for them; number/date/due/discount/tax over the chosen ones.
/// </summary>
public sealed partial class InvoiceFromReceiptsDialogVm : DialogVm
{
    /// <summary>
    /// Filled once by CreateAsync. OnSupplierChanged filters this cache rather than querying again.
    /// </summary>
    private List<GoodsReceipt> _receipts = [];

    public ObservableCollection<Option> Suppliers { get; } = [];
    public ObservableCollection<CheckOption> Receipts { get; } = [];

    [ObservableProperty]
    public partial Option? Supplier { get; set; }

    [ObservableProperty]
    public partial string Number { get; set; } = "";

    [ObservableProperty]
    public partial DateTime Date { get; set; } = DateTime.Today;

    [ObservableProperty]
    public partial DateTime? DueDate { get; set; }

    /// <summary>
    /// Kept as text. Save sends the parsed value, or 0 when the text is empty or can't be parsed;
    /// Tax follows the same rule.
    /// </summary>
    [ObservableProperty]
    public partial string Discount { get; set; } = "";

    [ObservableProperty]
    public partial string Tax { get; set; } = "";

    public override double DialogWidth => 640;

    /// <summary>Loads suppliers (with unbilled receipts) and the unbilled receipts.</summary>
    public static async Task<InvoiceFromReceiptsDialogVm> CreateAsync()
    {
        var vm = new InvoiceFromReceiptsDialogVm { Title = Loc.Instance.T("Pur.CreateInvoice") };
        var all = await Ui.Services.GetRequiredService<IPurchasingService>().GetReceiptsAsync();
        // Only receipts without a PurchaseInvoiceId are kept, so billed receipts never reach
        // either list.
        vm._receipts = [.. all.Where(r => r.PurchaseInvoiceId == null)];
        // Grouping lists each supplier once, and only if it has at least one unbilled receipt. The
        // display name comes from the group's first receipt.
        foreach (var g in vm._receipts.GroupBy(r => r.SupplierId))
            vm.Suppliers.Add(new Option(g.Key, L.Name(g.First().SupplierName, g.First().SupplierNameAr)));
        // Setting the first supplier triggers OnSupplierChanged, which fills Receipts before the
        // dialog is shown. With no unbilled receipts, Supplier stays null and both lists stay
        // empty.
        vm.Supplier = vm.Suppliers.FirstOrDefault();
        return vm;
    }

    partial void OnSupplierChanged(Option? value)
    {
        Receipts.Clear();
        // Each matching receipt is added already checked, so by default the invoice covers all of
        // that supplier's unbilled receipts.
        foreach (var r in _receipts.Where(r => Equals(r.SupplierId, value?.Value)))
            Receipts.Add(new CheckOption(r.Id, $"{r.Number} · {Fmt.Date(r.Date)} · {Fmt.Money(r.Total)} {r.SupplierInvoiceNumber}", true));
        // Number is prefilled from the supplier's first receipt that has a supplier invoice
        // number, but only while Number is empty. A typed number survives supplier changes, and so
        // does an earlier prefill.
        if (Number.Length == 0)
            Number = _receipts.FirstOrDefault(r => Equals(r.SupplierId, value?.Value)
                && r.SupplierInvoiceNumber != null)?.SupplierInvoiceNumber ?? "";
    }

    [RelayCommand]
    private async Task Save()
    {
        Error = null;
        // The pattern rejects a null supplier and unwraps its value as the Guid used in the
        // request.
        if (Supplier?.Value is not Guid supplierId)
        {
            Error = L.T("Err.Supplier.Required");
            return;
        }
        // The cast relies on each CheckOption value being the receipt Id set in OnSupplierChanged.
        var ids = Receipts.Where(r => r.IsChecked).Select(r => (Guid)r.Value).ToList();
        if (ids.Count == 0)
        {
            Error = L.T("Pur.SelectReceipts");
            return;
        }
        try
        {
            var created = await Ui.Services.GetRequiredService<IPurchasingService>().CreateInvoiceAsync(
                new InvoiceRequest
                {
                    SupplierId = supplierId,
                    SupplierInvoiceNumber = Number,
                    Date = DateOnly.FromDateTime(Date),
                    DueDate = DueDate is { } d ? DateOnly.FromDateTime(d) : null,
                    GoodsReceiptIds = ids,
                    Discount = Fmt.TryParseDecimal(Discount, out var disc) ? disc : 0,
                    Tax = Fmt.TryParseDecimal(Tax, out var tax) ? tax : 0,
                });
            Ui.Toast(L.F("Pur.InvoiceCreated", created.Number, Fmt.Money(created.Total)),
                ToastKind.Success);
            // Close(true) reports success to the caller. On failure the dialog stays open and
            // shows the error text.
            Close(true);
        }
        catch (Exception ex)
        {
            Error = Ui.ErrorText(ex);
        }
    }
}

/// <summary>Purchase invoices: the supplier bill — added manually or per goods receipts,
/// with payments, returns and cancel with reason.</summary>
public sealed class PurchaseInvoicesVm : ListPageVm<PurchaseInvoice>
{
    private readonly IPurchasingService _purchasing;

    public PurchaseInvoicesVm(IPurchasingService purchasing, IAuthorizationService authz)
    {
        _purchasing = purchasing;
        Columns.Add(Col("Col.Number", i => i.Number));
        Columns.Add(Col("Col.Date", i => Fmt.Date(i.Date)));
        Columns.Add(Col("Col.Supplier", i => L.Name(i.SupplierName, i.SupplierNameAr), 0, true));
        Columns.Add(Col("Pur.SupplierInvoice", i => i.SupplierInvoiceNumber, 120));
        Columns.Add(Col("Pur.Due", i => i.DueDate is { } d ? Fmt.Date(d) : ""));
        Columns.Add(Col("Col.Total", i => Fmt.Money(i.Total), align: CellAlign.End));
        Columns.Add(Col("Col.Paid", i => Fmt.Money(i.PaidAmount), align: CellAlign.End));
        Columns.Add(Col("Col.Balance", i => Fmt.Money(i.Balance), align: CellAlign.End));
        // A cancelled bill shows as cancelled with the muted accent, whatever its payment state.
        // Otherwise Paid maps to Ok, Partial to Warn, and every other status to Bad.
        Columns.Add(Col("Col.Status",
            i => i.IsCancelled ? L.T("Common.Cancelled") : L.Enum(i.PaymentStatus),
            120,
            badge: i => i.IsCancelled ? "Muted" : i.PaymentStatus switch
            {
                SupplierPaymentStatus.Paid => "Ok",
                SupplierPaymentStatus.Partial => "Warn",
                _ => "Bad",
            }));

        // Without this permission none of the create, pay, return or cancel actions are
        // registered, so the page only lists bills.
        if (authz.Has("purchasing.manage"))
        {
            Action("Pur.DirectInvoice", "\uE710", async () =>
            {
                if (await Ui.ShowAsync(await PurchaseDocDialogVm.CreateAsync(PurchaseDocKind.DirectInvoice)) is true)
                    await LoadAsync();
            }, true);
            SelectionAction("Pur.AddPayment", "\uE8C7", PayAsync, false);
            SelectionAction("Pur.Return", "\uE7A7", async i =>
            {
                if (await Ui.ShowAsync(await PurchaseDocDialogVm.CreateAsync(PurchaseDocKind.Return, null, i)) is true)
                    await LoadAsync();
            }, false);
            SelectionAction("Common.Cancel", "\uE711", async i =>
            {
                var reason = await Ui.ShowAsync<string?>(new Dialogs.PromptDialogVm(
                    L.T("Pur.CancelInvoice"), L.T("Common.Reason"), null, null, multiline: true));
                // A blank or dismissed prompt does nothing. The list reloads only when RunAsync
                // reports success.
                if (string.IsNullOrWhiteSpace(reason)) return;
                if (await RunAsync(() => _purchasing.CancelInvoiceAsync(i.Id, reason)))
                    await LoadAsync();
            }, false);
        }
    }

    public override string TitleKey => "Pur.Invoices";

    protected override async Task<IEnumerable<PurchaseInvoice>> FetchAsync() =>
        await _purchasing.GetInvoicesAsync();

    protected override bool IsMuted(PurchaseInvoice item) => item.IsCancelled;

    private async Task PayAsync(PurchaseInvoice invoice)
    {
        var form = new FormVm();
        // The amount is prefilled with the remaining balance and must be at least 0.001.
        var amount = form.Add(new NumberFieldVm { Label = L.T("Col.Amount"), Required = true,
            Min = 0.001m, Text = Fmt.Number(invoice.Balance), IsMoney = true });
        // The option values are the English method names that are sent to the service. Labels come
        // from keys with spaces removed; for example, "Bank transfer" uses PayMethod.BankTransfer
        // and is preselected.
        var method = form.Add(new ChoiceFieldVm { Label = L.T("Col.Method"), Required = true })
            .With(new[] { "Cash", "Bank transfer", "Cheque", "KNET" }
                .Select(m => new Option(m, L.T("PayMethod." + m.Replace(" ", "")))), "Bank transfer");
        var reference = form.Add(new TextFieldVm { Label = L.T("Col.Reference"), LeftToRight = true });
        var drawer = form.Add(new BoolFieldVm { Label = L.T("Pur.FromDrawer"), Hint = L.T("Pur.FromDrawerHint") });
        // The save delegate reads the field values when the form is submitted. The list reloads
        // only when the dialog returns true.
        if (await Ui.ShowAsync(new FormDialogVm(
                L.F("Pur.PaymentFor", invoice.Number, L.Name(invoice.SupplierName, invoice.SupplierNameAr)),
                form,
                () => _purchasing.AddPaymentAsync(invoice.Id, amount.Value, method.Get<string>(), reference.Trimmed, drawer.Value),
                560, "Common.Save")) is true)
            await LoadAsync();
    }
}
