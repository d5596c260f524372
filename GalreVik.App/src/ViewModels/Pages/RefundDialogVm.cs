/*
 * Drives a return dialog for one order. The constructor lists the lines that still have refundable
 * quantity, the active reasons and the tenders that are not store credit. It then starts an async
 * load of the delivery fee already refunded and of the order's payments. Every quantity change or
 * fee toggle reruns a service preview, which refreshes the shown amount or sets the error. Confirm
 * checks the reason and tender, asks the user, runs the refund through an approval step, prints
 * the receipt, may open the drawer, and closes the dialog with true.
 */
using System.Collections.ObjectModel;
using GalreVik.App.Infrastructure;
using GalreVik.App.ViewModels.Dialogs;
using GalreVik.Application.Common;
using GalreVik.Application.Payments;
using GalreVik.Application.Printing;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Payments;
using GalreVik.Domain.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>
/// Partial return form: pick quantities per line, an optional delivery-fee refund,
/// a mandatory reason and a tender that defaults to the one the order was paid with.
/// </summary>
public sealed partial class RefundDialogVm : DialogVm
{
    readonly Order _order;
    readonly IRefundService _refunds;
    /// <summary>
    /// Created once per dialog instance, so every Confirm attempt from the same dialog sends the
    /// same IdempotencyKey.
    /// </summary>
    readonly string _key = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Stays at zero until InitAsync loads the fee amount refunded by earlier returns.
    /// </summary>
    decimal _feeRefunded;

    public RefundDialogVm(Order order)
    {
        _refunds = Ui.Services.GetRequiredService<IRefundService>();
        _order = order;
        Title = L.F("Refund.Title", order.Number);

        foreach (var line in order.ActiveItems.Where(l => l.RefundableQuantity > 0))
        {
            var vm = new RefundLineVm(line);
            // Any property change on a line, Quantity included, reruns the preview.
            vm.PropertyChanged += (_, _) => Recalc();
            Lines.Add(vm);
        }

        var settings = Ui.Services.GetRequiredService<ISettingsService>();
        foreach (var r in settings.Current<PosSettings>().RefundReasons.Where(r => r.IsActive))
            Reasons.Add(new ReasonOption(r.Code, L.Name(r.NameEn, r.NameAr)));

        foreach (var m in Ui.Services.GetRequiredService<IPaymentService>().ActiveMethods()
                     .Where(m => m.Kind != PaymentKind.Loyalty))
            Methods.Add(new Option(m.Code, L.Name(m.NameEn, m.NameAr)));

        // Not awaited, so until it finishes Method stays null and none of the fee counts as
        // refunded.
        _ = InitAsync(settings.Current<PosSettings>().ReturnRefundsToStockByDefault);
    }

    public ObservableCollection<RefundLineVm> Lines { get; } = [];
    public ObservableCollection<ReasonOption> Reasons { get; } = [];
    public ObservableCollection<Option> Methods { get; } = [];
    public override double DialogWidth => 760;

    /// <summary>
    /// Computed on each read: a fee of 10 with 4 already refunded gives true, and with 10 refunded
    /// it gives false.
    /// </summary>
    public bool HasDeliveryFee => _order.DeliveryFee > _feeRefunded;

    [ObservableProperty] ReasonOption? _reason;
    [ObservableProperty] string _note = "";
    [ObservableProperty] Option? _method;
    [ObservableProperty] bool _returnToStock;
    [ObservableProperty] bool _includeDeliveryFee;
    [ObservableProperty] string _amountText = "";

    partial void OnIncludeDeliveryFeeChanged(bool value) => Recalc();

    async Task InitAsync(bool returnDefault)
    {
        ReturnToStock = returnDefault;
        _feeRefunded = await _refunds.DeliveryFeeRefundedAsync(_order.Id);

        // Prefer refunding on the same method the original payment used.
        var payments = await Ui.Services.GetRequiredService<IPaymentService>().GetPaymentsAsync(_order.Id);
        // Takes the largest completed payment that is not store credit; if there is none, or its
        // method is not in Methods, the first listed method is chosen.
        var main = payments.Where(p => p.Status == PaymentStatus.Completed && p.Kind != PaymentKind.Loyalty)
            .OrderByDescending(p => p.Amount).FirstOrDefault();
        Method = Methods.FirstOrDefault(m => Equals(m.Value, main?.MethodCode)) ?? Methods.FirstOrDefault();

        // HasDeliveryFee is computed rather than stored, so the view must be told once
        // _feeRefunded has changed.
        OnPropertyChanged(nameof(HasDeliveryFee));
        Recalc();
    }

    void Recalc()
    {
        try
        {
            // Only lines with a positive quantity are sent, keyed by order line id; if the preview
            // throws, the last amount stays and the error is shown.
            var preview = _refunds.Preview(_order,
                Lines.Where(l => l.Quantity > 0).ToDictionary(l => l.Line.Id, l => l.Quantity),
                IncludeDeliveryFee, _feeRefunded);
            AmountText = Fmt.MoneySymbol(preview.Amount);
            Error = null;
        }
        catch (Exception ex) { Error = Ui.ErrorText(ex); }
    }

    [RelayCommand]
    void Plus(RefundLineVm line) { if (line.Quantity < line.Max) line.Quantity = Math.Min(line.Max, line.Quantity + 1); }

    [RelayCommand]
    void Minus(RefundLineVm line) { if (line.Quantity > 0) line.Quantity = Math.Max(0, line.Quantity - 1); }

    [RelayCommand]
    void All()
    {
        foreach (var l in Lines) l.Quantity = l.Max;
        // The fee is ticked only while some of it is still refundable.
        if (HasDeliveryFee) IncludeDeliveryFee = true;
    }

    [RelayCommand]
    async Task Confirm()
    {
        Error = null;
        if (Reason is null) { Error = L.T("Err.Reason.Required"); return; }
        // Also stops a Confirm made before InitAsync has chosen a tender.
        if (Method?.Value is not string method) { Error = L.T("Err.Payment.Method"); return; }

        // The trimmed note is appended to the reason text, so "Damaged" with the note " cold "
        // becomes "Damaged: cold"; a blank note leaves the reason text as it is.
        var request = new RefundRequest
        {
            OrderId = _order.Id,
            Lines = Lines.Where(l => l.Quantity > 0).ToDictionary(l => l.Line.Id, l => l.Quantity),
            IncludeDeliveryFee = IncludeDeliveryFee,
            MethodCode = method,
            ReasonCode = Reason.Code,
            Reason = string.IsNullOrWhiteSpace(Note) ? Reason.Text : $"{Reason.Text}: {Note.Trim()}",
            ReturnToStock = ReturnToStock,
            IdempotencyKey = _key
        };
        if (!await Ui.ConfirmAsync(L.T("Refund.ConfirmTitle"), L.F("Refund.Confirm", AmountText, Method.Text))) return;

        try
        {
            IsBusy = true;
            var (confirmed, result) = await Ui.WithApprovalAsync(
                token => _refunds.RefundAsync(request, token), _order.Number, request.Reason);
            // A declined approval or a missing result leaves the dialog open with no error.
            if (!confirmed || result is null) return;

            var printed = await Ui.Services.GetRequiredService<IPrintService>()
                .PrintRefundAsync(result.Refund.Id);
            OutputResult? drawer = null;
            if (result.OpenDrawer)
                drawer = await Ui.Services.GetRequiredService<IDrawerController>().OpenForTransactionAsync();

            Ui.Toast(L.F("Refund.Done", result.Refund.Number, Fmt.Money(result.Refund.Amount)), ToastKind.Success);
            // Print and drawer failures only raise toasts, because the refund has already
            // succeeded, so the dialog still closes.
            if (!printed.Success && !printed.Skipped) Ui.Toast(L.T("Refund.PrintFailed"), ToastKind.Error);
            if (drawer is { Success: false, Skipped: false }) Ui.Toast(L.T(drawer.ErrorKey ?? "Err.Drawer.Failed"), ToastKind.Error);
            Close(true);
        }
        catch (Exception ex) { Error = Ui.ErrorText(ex); }
        finally { IsBusy = false; }
    }
}
