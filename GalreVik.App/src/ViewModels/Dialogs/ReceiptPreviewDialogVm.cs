/*
 * Shows an order's receipt as plain text before (or instead of) printing it, and prints it on
 * request through PrintAsync, the approval-wrapped print the order details' reprint uses too.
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
        try { await PrintAsync(_orderId, Title); }
        catch (Exception ex) { Error = Ui.ErrorText(ex); }
    }

    /// <summary>
    /// Prints the order's receipt through Ui.WithApprovalAsync with the order number, and toasts the
    /// outcome: a simulated print apart from a real one, a failure by its error key or the general
    /// printer-failed key. False, without a toast, when no approval or no result came back.
    /// </summary>
    internal static async Task<bool> PrintAsync(Guid orderId, string number)
    {
        var (ok, result) = await Ui.WithApprovalAsync(t => Ui.Services!.GetRequiredService<IPrintService>().PrintReceiptAsync(orderId, t), number);
        if (!ok || result is null) return false;
        Ui.Toast(result.Success ? L.T(result.Simulated ? "Pay.ReceiptSimulated" : "Pay.ReceiptPrinted") : L.T(result.ErrorKey ?? "Err.Printer.Failed"), result.Success ? ToastKind.Success : ToastKind.Error);
        return true;
    }
}
