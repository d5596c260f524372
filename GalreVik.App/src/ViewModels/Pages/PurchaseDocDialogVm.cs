/*
 * Builds and saves one purchasing document (an order, a goods receipt, a direct supplier invoice
 * or a return) from a single dialog model whose Kind decides which fields show and which service
 * call Save makes. CreateAsync is the way in: it loads stock items and suppliers, copies any given
 * order or invoice into the editable state, and always leaves at least one line. Every line goes
 * through AddLine, so its Changed event feeds Recalc and TotalText stays current. Save checks
 * supplier and lines, maps the fields onto the request for the chosen kind, and turns any
 * exception into Error text while the dialog stays open.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using GalreVik.App.Infrastructure;
using GalreVik.Application.Purchasing;
using GalreVik.Domain.Purchasing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace GalreVik.App.ViewModels.Pages;

// ── purchase document dialog ────────────────────────────────────────────────

/// <summary>Drives the shared order / receipt / direct-invoice / return dialog.</summary>
public sealed partial class PurchaseDocDialogVm : DialogVm
{
    /// <summary>
    /// Resolved from the app-wide provider when the instance is constructed, so Ui.Services must be
    /// ready before any dialog is created.
    /// </summary>
    private readonly IPurchasingService _purchasing = Ui.Services.GetRequiredService<IPurchasingService>();
    /// <summary>
    /// Stock items handed to every line model; filled once in CreateAsync before any line is built.
    /// </summary>
    private IReadOnlyList<Domain.Inventory.InventoryItem> _items = [];
    /// <summary>
    /// Source order for a receipt; while set, the supplier is locked and no lines can be added.
    /// </summary>
    private PurchaseOrder? _order;
    /// <summary>
    /// Invoice being returned against; it locks the supplier and its Id goes to CreateReturnAsync.
    /// </summary>
    private PurchaseInvoice? _invoiceForReturn;

    /// <summary>
    /// Settable only in the object initializer, so the kind is fixed for the dialog's life.
    /// </summary>
    public PurchaseDocKind Kind { get; private init; }
    public override double DialogWidth => 1040;

    public ObservableCollection<PurchaseLineVm> Lines { get; } = [];
    public ObservableCollection<Option> Suppliers { get; } = [];

    [ObservableProperty] private Option? _supplier;
    [ObservableProperty] private DateTime _date = DateTime.Today;
    [ObservableProperty] private DateTime? _expectedDate;
    [ObservableProperty] private string _supplierInvoice = "";
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private string _discount = "";
    [ObservableProperty] private string _tax = "";
    [ObservableProperty] private string _totalText = "";

    /// <summary>Set only when re-opening a draft purchase order, so Save updates it
    /// in place instead of inserting a new document.</summary>
    public PurchaseOrder? EditingOrder { get; private set; }

    public bool SupplierLocked => _order != null || _invoiceForReturn != null;
    public bool ShowInvoiceNumber => Kind is PurchaseDocKind.Receipt or PurchaseDocKind.DirectInvoice;
    public bool ShowExpected => Kind == PurchaseDocKind.Order;
    public bool ShowExpiry => Kind is PurchaseDocKind.Receipt or PurchaseDocKind.DirectInvoice;
    public bool ShowAmounts => Kind == PurchaseDocKind.DirectInvoice;
    public bool CanAddLines => _order == null;
    /// <summary>Label for the bottom field: free-text notes, except a return needs
    /// the reason specifically.</summary>
    public string NotesLabel => L.T(Kind == PurchaseDocKind.Return ? "Col.Reason" : "Common.Notes");

    public static async Task<PurchaseDocDialogVm> CreateAsync(
        PurchaseDocKind kind, PurchaseOrder? order = null, PurchaseInvoice? invoice = null)
    {
        var loc = Loc.Instance;
        var vm = new PurchaseDocDialogVm
        {
            Kind = kind,
            Title = kind switch
            {
                PurchaseDocKind.Order => loc.T(order == null ? "Pur.NewOrder" : "Pur.EditOrder"),
                PurchaseDocKind.Receipt => loc.T("Pur.Receive"),
                PurchaseDocKind.DirectInvoice => loc.T("Pur.DirectInvoice"),
                _ => loc.T("Pur.NewReturn")
            }
        };
        // Loaded before any line model exists, since each PurchaseLineVm receives this list.
        vm._items = (await Ui.Services.GetRequiredService<Application.Inventory.IInventoryService>()
            .GetItemsAsync()).ToList();
        foreach (var s in await vm._purchasing.GetSuppliersAsync())
            vm.Suppliers.Add(new Option(s.Id, loc.Name(s.NameEn, s.NameAr)));

        if (order != null)
        {
            vm._order = order;
            // If the order's supplier is not in the list, Supplier stays null and Save reports the
            // supplier as required.
            vm.Supplier = vm.Suppliers.FirstOrDefault(s => Equals(s.Value, order.SupplierId));
            vm.ExpectedDate = order.ExpectedDate?.ToDateTime(TimeOnly.MinValue);
            vm.Notes = order.Notes ?? "";
            // A receipt only lists what's still outstanding on the order.
            var lines = kind == PurchaseDocKind.Receipt
                ? order.Lines.Where(l => l.Quantity > l.ReceivedQuantity)
                : order.Lines;
            foreach (var l in lines) vm.AddLine(new PurchaseLineVm(vm._items, l));
            // A draft order being edited keeps its supplier and lines editable.
            if (kind == PurchaseDocKind.Order) vm._order = null;
            // Re-opening a draft PO: Save updates it in place.
            if (kind == PurchaseDocKind.Order) vm.EditingOrder = order;
        }
        if (invoice != null)
        {
            vm._invoiceForReturn = invoice;
            vm.Supplier = vm.Suppliers.FirstOrDefault(s => Equals(s.Value, invoice.SupplierId));
        }
        // A blank line is added for a new document, or when every line of the order has already
        // been received.
        if (vm.Lines.Count == 0) vm.AddLine(new PurchaseLineVm(vm._items, null));
        return vm;
    }

    private void AddLine(PurchaseLineVm line)
    {
        // Subscribed before the line is added, so later edits on it refresh the total.
        line.Changed += Recalc;
        Lines.Add(line);
        Recalc();
    }

    private void Recalc()
    {
        // A line whose quantity or cost does not parse counts as zero instead of blocking the
        // total: 3 × 2.50 plus a line with a blank cost gives 7.50.
        var total = Lines.Sum(l => Fmt.TryParseDecimal(l.Quantity, out var q) && Fmt.TryParseDecimal(l.UnitCost, out var c) ? q * c : 0);
        var discount = Fmt.TryParseDecimal(Discount, out var d) ? d : 0;
        var tax = Fmt.TryParseDecimal(Tax, out var t) ? t : 0;
        // Discount and tax only count for direct invoices: 100 less 10 plus 15 shows 105. Other
        // kinds show the plain line sum even if those fields hold text.
        TotalText = Fmt.MoneySymbol(ShowAmounts ? total - discount + tax : total);
    }
    /// <summary>
    /// Generated change hooks, so typing a discount or tax refreshes the total at once.
    /// </summary>
    partial void OnDiscountChanged(string value) => Recalc();
    partial void OnTaxChanged(string value) => Recalc();

    [RelayCommand] private void Add() => AddLine(new PurchaseLineVm(_items, null));
    [RelayCommand] private void Remove(PurchaseLineVm line) { Lines.Remove(line); Recalc(); }

    [RelayCommand]
    private async Task Save()
    {
        Error = null;
        // The pattern also rejects a null Supplier or a value that is not a Guid.
        if (Supplier?.Value is not Guid supplierId)
        {
            Error = L.T("Err.Supplier.Required");
            return;
        }
        // Lines whose ToLine result is not a PurchaseLine are dropped, so a dialog holding only
        // such lines fails with Err.Lines.Empty.
        var lines = Lines.Select(l => l.ToLine()).OfType<PurchaseLine>().ToList();
        if (lines.Count == 0)
        {
            Error = L.T("Err.Lines.Empty");
            return;
        }
        try
        {
            IsBusy = true;
            switch (Kind)
            {
                case PurchaseDocKind.Order:
                    var order = EditingOrder == null ? new PurchaseOrder() : Application.Common.Json.Clone(EditingOrder);
                    order.SupplierId = supplierId;
                    order.Date = DateOnly.FromDateTime(Date);
                    order.ExpectedDate = ExpectedDate is { } ed ? DateOnly.FromDateTime(ed) : null;
                    order.Lines = lines;
                    order.Notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim();
                    await _purchasing.SaveOrderAsync(order);
                    break;
                case PurchaseDocKind.Receipt:
                    // PurchaseOrderId is null when receiving without an order; only this kind
                    // toasts the returned document number.
                    var rcpt = await _purchasing.ReceiveAsync(new ReceiveRequest
                    {
                        PurchaseOrderId = _order?.Id, SupplierId = supplierId, Date = DateOnly.FromDateTime(Date),
                        Lines = lines, SupplierInvoiceNumber = string.IsNullOrWhiteSpace(SupplierInvoice) ? null : SupplierInvoice.Trim(),
                        Notes = Notes
                    });
                    Ui.Toast(L.F("Pur.Received", rcpt.Number), ToastKind.Success);
                    break;
                case PurchaseDocKind.DirectInvoice:
                    // Unlike the receipt, the invoice number and notes are sent as typed, without
                    // trimming or null for blanks.
                    await _purchasing.CreateInvoiceAsync(new InvoiceRequest
                    {
                        SupplierId = supplierId, SupplierInvoiceNumber = SupplierInvoice, Date = DateOnly.FromDateTime(Date),
                        Lines = lines, Discount = Fmt.TryParseDecimal(Discount, out var disc) ? disc : 0,
                        Tax = Fmt.TryParseDecimal(Tax, out var tax) ? tax : 0, Notes = Notes
                    });
                    break;
                case PurchaseDocKind.Return:
                    // With no invoice, the Id passed is null and the return is not tied to an
                    // invoice.
                    await _purchasing.CreateReturnAsync(supplierId, _invoiceForReturn?.Id, lines, Notes);
                    break;
            }
            // Reached only after the service call succeeds; on an exception the dialog stays open
            // with the error, and IsBusy is cleared either way.
            Close(true);
        }
        catch (Exception ex) { Error = Ui.ErrorText(ex); }
        finally { IsBusy = false; }
    }
}
