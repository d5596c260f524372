/*
 * Shows an order's receipt as plain text before (or instead of) printing it, and prints it on
 * request through the same approval wrapper as a reprint from the order details.
 */
using GalreVik.App.Infrastructure;
using GalreVik.Application.Hardware;
using GalreVik.Application.Printing;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace GalreVik.App.ViewModels.Dialogs;

/// <summary>The receipt of one order as the printer would get it.</summary>
public sealed partial class ReceiptPreviewDialogVm : DialogVm
{
    private readonly Guid _orderId;

    public ReceiptPreviewDialogVm(PrintDocument document, Guid orderId)
    {
        _orderId = orderId;
        // A receipt's title is its order number.
        Title = document.Title;
        Text = document.ToPlainText();
        RightToLeft = document.RightToLeft;
    }

    /// <summary>The receipt's lines, for a monospace box.</summary>
    public string Text { get; }

    public bool RightToLeft { get; }

    [RelayCommand]
    private async Task Print()
    {
        try
        {
            var (ok, result) = await Ui.WithApprovalAsync(t => Ui.Services!.GetRequiredService<IPrintService>().PrintReceiptAsync(_orderId, t), Title);
            if (!ok || result is null) return;
            Ui.Toast(result.Success ? L.T(result.Simulated ? "Pay.ReceiptSimulated" : "Pay.ReceiptPrinted") : L.T(result.ErrorKey ?? "Err.Printer.Failed"), result.Success ? ToastKind.Success : ToastKind.Error);
        }
        catch (Exception ex) { Error = Ui.ErrorText(ex); }
    }
}
