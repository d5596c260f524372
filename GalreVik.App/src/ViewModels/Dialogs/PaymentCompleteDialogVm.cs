/*
 * Closes a sale on screen: the change to hand back (or what is still owed after a part payment)
 * and one line per output the checkout drove — receipt, drawer, kitchen tickets. Outputs that had
 * nothing to do are left out.
 */
using GalreVik.App.Infrastructure;
using GalreVik.Application.Printing;
using CommunityToolkit.Mvvm.Input;

namespace GalreVik.App.ViewModels.Dialogs;

/// <summary>What the cashier sees once a payment is recorded.</summary>
public sealed partial class PaymentCompleteDialogVm : DialogVm
{
    public PaymentCompleteDialogVm(CheckoutResult checkout)
    {
        var payment = checkout.Payment;
        Title = L.F("Pay.Title", payment.Order.Number);
        ChangeText = Fmt.MoneySymbol(payment.Change);
        PaidText = Fmt.MoneySymbol(payment.Order.PaidAmount);
        BalanceText = payment.FullyPaid ? null : Fmt.MoneySymbol(payment.Order.Balance);

        Add(checkout.Receipt, "Pay.ReceiptPrinted", "Pay.ReceiptSimulated", "Err.Printer.Failed");
        Add(checkout.Drawer, "Drawer.Opened", "Drawer.OpenedSimulation", "Err.Drawer.Failed");
        foreach (var ticket in checkout.Kitchen)
            Add(ticket, "Pos.SentToKitchen", "Pos.SentToKitchen", "Pos.KitchenPrintFailed");
    }

    public string ChangeText { get; }
    public string PaidText { get; }

    /// <summary>Still owed after a part payment; null when the order is paid in full.</summary>
    public string? BalanceText { get; }
    public bool HasBalance => BalanceText is not null;

    /// <summary>One line per output: the text, and its tone ("Ok" or "Bad") as the value.</summary>
    public List<KeyValuePair<string, string>> Outputs { get; } = [];

    private void Add(OutputResult result, string done, string simulated, string failed)
    {
        if (result.Skipped) return;
        Outputs.Add(result.Success
            ? new(L.T(result.Simulated ? simulated : done), "Ok")
            : new(L.T(result.ErrorKey ?? failed), "Bad"));
    }

    [RelayCommand]
    private void Ok() => Close(true);
}
