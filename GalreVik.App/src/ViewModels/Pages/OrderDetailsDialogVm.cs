/*
 * Loads one order by id and turns it into bindable collections for a detail dialog: item lines,
 * payments, refunds, history, info pairs and totals. The constructor starts the load without
 * awaiting it. Every action that can change the order calls LoadAsync again, which clears and
 * refills each collection and then raises change notifications for the Can flags. Those flags read
 * Order but are not raised when it changes. Load and action errors are caught and shown through
 * Error instead of being thrown. RefundLineVm wraps one order item with a refund quantity the user
 * can edit.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalreVik.App.Infrastructure;
using GalreVik.Application.Hardware;
using GalreVik.Application.Orders;
using GalreVik.Domain.Orders;
using GalreVik.App.ViewModels.Dialogs;
using GalreVik.Application.Payments;
using GalreVik.Application.Printing;
using GalreVik.Application.Security;
using GalreVik.Domain.Payments;
using Microsoft.Extensions.DependencyInjection;
using GalreVik.Domain.Common;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>
/// Full order detail.
/// </summary>
public sealed partial class OrderDetailsDialogVm : DialogVm
{
    /// <summary>
    /// Fixed at construction; each reload fetches by this id rather than by Order.Id.
    /// </summary>
    private readonly Guid _orderId;
    /// <summary>
    /// Resolved once from the shared service provider when the field is initialised; only CanOpen
    /// reads it.
    /// </summary>
    private readonly IAuthorizationService _authz = Ui.Services.GetRequiredService<IAuthorizationService>();

    [ObservableProperty] private Order? _order;

    public ObservableCollection<DetailLineVm> Lines { get; } = new();
    public ObservableCollection<Payment> Payments { get; } = new();
    public ObservableCollection<Refund> Refunds { get; } = new();
    public ObservableCollection<HistoryLineVm> History { get; } = new();
    public ObservableCollection<KeyValuePair<string, string>> Info { get; } = new();
    public ObservableCollection<KeyValuePair<string, string>> Totals { get; } = new();

    public override double DialogWidth => 900;

    public OrderDetailsDialogVm(Guid orderId)
    {
        _orderId = orderId;
        // Not awaited, so the constructor returns at once and Order stays null until the fetch
        // finishes; that is why every command checks for a null Order first.
        LoadAsync();
    }

    /// <summary>
    /// A paid order that is not fully refunded and is Paid or Completed qualifies, for example a
    /// Completed order with a partial refund; a Cancelled order never does.
    /// </summary>
    public bool CanRefund => Order is { PaymentState: PaymentState.Paid, RefundState: not RefundState.Full }
        && Order.Status is OrderStatus.Paid or OrderStatus.Completed;

    /// <summary>
    /// Any positive PaidAmount is enough even when PaymentState is not Paid; with a null Order the
    /// lifted comparison null &gt; 0 is false.
    /// </summary>
    public bool CanReprint => Order is { PaymentState: PaymentState.Paid } || Order?.PaidAmount > 0;

    public bool CanOpen => Order?.IsEditable == true && _authz.Has("pos.view");

    public string PaymentsHeader => L.T("Orders.Payments");

    /// <summary>
    /// Fetches the order first, then its payments and refunds through separate services. Each
    /// collection is cleared before it is refilled, so repeated reloads never leave duplicate rows.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            var orders = Ui.Services.GetRequiredService<IOrderService>();
            var order = await orders.GetAsync(_orderId);
            Order = order;

            Title = L.F("Orders.DetailsTitle", order.Number, order.QueueNumber);

            Lines.Clear();
            foreach (var line in order.Items.OrderBy(i => i.LineNo))
            {
                // Builds the line's subtitle: modifiers joined by commas, then the note and void
                // reason, each added after " · " only when text comes before it. Modifiers "Large,
                // Extra cheese" with note "no onion" give "Large, Extra cheese · no onion"; with
                // no modifiers the subtitle is just "no onion".
                var details = string.Join(", ", line.Modifiers.Select(m => m.DisplayName(L.IsArabic)));
                if (!string.IsNullOrWhiteSpace(line.Notes)) details = details + (details.Length > 0 ? " · " : "") + line.Notes;
                if (line.Status == OrderLineStatus.Voided) details = details + (details.Length > 0 ? " · " : "") + L.T("Pos.Voided") + ": " + line.VoidReason;
                // The refunded caption is null unless some quantity was refunded.
                Lines.Add(new DetailLineVm(
                    Fmt.Qty(line.Quantity),
                    line.DisplayName(L.IsArabic), details, Fmt.Money(line.LineTotal),
                    line.Status == OrderLineStatus.Voided,
                    line.RefundedQuantity > 0 ? L.F("Orders.RefundedQty", Fmt.Qty(line.RefundedQuantity)) : null));
            }

            Payments.Clear();
            var payments = Ui.Services.GetRequiredService<IPaymentService>();
            foreach (var p in await payments.GetPaymentsAsync(_orderId)) Payments.Add(p);

            Refunds.Clear();
            var refunds = Ui.Services.GetRequiredService<IRefundService>();
            foreach (var r in await refunds.GetRefundsAsync(_orderId)) Refunds.Add(r);

            History.Clear();
            // History is sorted by timestamp, and each event's text is looked up under the key
            // "OrderEvent." plus its type.
            foreach (var h in order.History.OrderBy(h => h.At))
            {
                History.Add(new HistoryLineVm(Fmt.DateTime(h.At), L.T("OrderEvent." + h.Type), h.UserName, L.OrderNote(h.Note)));
            }

            Info.Clear();
            // AddInfo drops null or blank values, so only fields that are present get a row.
            AddInfo(Info, "Col.DateTime", Fmt.DateTime(order.CreatedAt));
            AddInfo(Info, "Col.OrderType", L.Enum(order.Type));
            AddInfo(Info, "Col.Status", L.Enum(order.Status) + (order.RefundState == RefundState.None ? "" : " · " + L.Enum(order.RefundState)));
            AddInfo(Info, "Col.Kitchen", L.Enum(order.KitchenState));
            AddInfo(Info, "Col.Table", order.TableLabel);
            // The customer row depends only on the name; the phone is appended after a space.
            AddInfo(Info, "Col.Customer", order.CustomerName is null ? null : order.CustomerName + " " + order.CustomerPhone);
            AddInfo(Info, "Col.Cashier", order.CashierName);
            AddInfo(Info, "Col.Waiter", order.WaiterName);
            AddInfo(Info, "Pos.Guests", order.Guests > 0 ? order.Guests.ToString() : null);
            AddInfo(Info, "Pos.OrderNote", order.Notes);
            AddInfo(Info, "Orders.CancelReason", order.CancelReason);

            Totals.Clear();
            // Subtotal, total and paid always get a row, even at zero; the other rows appear only
            // when their value is non-zero.
            AddTotal(Totals, "Pos.Subtotal", order.Subtotal, always: true);
            // Item and order discounts are added together and negated, so discounts of 2 and 3
            // show as -5; the row is left out when the sum is zero.
            AddTotal(Totals, "Pos.Discount", -(order.ItemDiscountTotal + order.OrderDiscountTotal));
            AddTotal(Totals, "Pos.Service", order.ServiceCharge);
            AddTotal(Totals, "Pos.DeliveryFee", order.DeliveryFee);
            AddTotal(Totals, "Pos.Tax", order.Tax);
            AddTotal(Totals, "Pos.Rounding", order.RoundingAdjustment);
            AddTotal(Totals, "Pos.Total", order.Total, always: true);
            AddTotal(Totals, "Pos.Paid", order.PaidAmount, always: true);
            AddTotal(Totals, "Orders.Refunded", order.RefundedAmount);

            // The Can flags are computed from Order, so bindings are told to read them again after
            // each load.
            OnPropertyChanged(nameof(CanRefund));
            OnPropertyChanged(nameof(CanReprint));
            OnPropertyChanged(nameof(CanOpen));
        }
        catch (Exception ex) { Error = Ui.ErrorText(ex); }
    }

    private void AddInfo(ObservableCollection<KeyValuePair<string, string>> target, string key, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        target.Add(new KeyValuePair<string, string>(L.T(key), value));
    }

    private void AddTotal(ObservableCollection<KeyValuePair<string, string>> target, string key, decimal value, bool always = false)
    {
        if (!always && value == 0) return;
        target.Add(new KeyValuePair<string, string>(L.T(key), Fmt.Money(value)));
    }

    [RelayCommand]
    private async Task Reprint()
    {
        if (Order is null) return;
        try
        {
            // The same print and toast as the receipt preview's; without an approval or a result
            // the order is not reloaded.
            if (await ReceiptPreviewDialogVm.PrintAsync(Order.Id, Order.Number)) await LoadAsync();
        }
        catch (Exception ex) { Error = Ui.ErrorText(ex); }
    }

    [RelayCommand]
    private async Task Preview()
    {
        if (Order is null) return;
        try
        {
            var doc = await Ui.Services.GetRequiredService<IPrintService>().BuildReceiptPreviewAsync(Order.Id);
            await Ui.ShowAsync(new ReceiptPreviewDialogVm(doc, Order.Id));
        }
        catch (Exception ex) { Error = Ui.ErrorText(ex); }
    }

    [RelayCommand]
    private async Task RefundOrder()
    {
        if (Order is null) return;
        // Only a true dialog result reloads; false or null leaves the view as it was.
        if (await Ui.ShowAsync(new RefundDialogVm(Order)) is true) await LoadAsync();
    }

    [RelayCommand]
    private async Task PrintRefund(Refund refund)
    {
        var svc = Ui.Services.GetRequiredService<IPrintService>();
        // The refund slip prints directly, without the approval wrapper, and the order is not
        // reloaded afterwards.
        var result = await svc.PrintRefundAsync(refund.Id);
        Ui.Toast(result.Success ? L.T("Refund.Printed") : L.T(result.ErrorKey ?? "Err.Printer.Failed"), result.Success ? ToastKind.Success : ToastKind.Error);
    }

    [RelayCommand]
    private async Task CancelPayment(Payment payment)
    {
        // Only active payments can be cancelled.
        if (Order is null || payment.Status != PaymentStatus.Completed) return;
        var reason = await Ui.ShowAsync<string>(new PromptDialogVm(L.T("Orders.CancelPayment"), L.T("Common.Reason"), null, null, true, false));
        // An empty or dismissed reason prompt stops the cancellation.
        if (string.IsNullOrWhiteSpace(reason)) return;
        try
        {
            // The reason goes to both the cancel call and the approval wrapper; the order is
            // reloaded only when the flag comes back true.
            var (ok, _) = await Ui.WithApprovalAsync(t => Ui.Services.GetRequiredService<IPaymentService>().CancelPaymentAsync(payment.Id, reason, t), Order.Number, reason);
            if (ok) await LoadAsync();
        }
        catch (Exception ex) { Error = Ui.ErrorText(ex); }
    }

    [RelayCommand]
    private async Task Open()
    {
        if (Order is null) return;
        // The dialog closes before navigating to the pos page with the order to open.
        Close();
        await Ui.NavigateAsync("pos", new PosOpenOrder(Order.Id));
    }
}

public sealed partial class RefundLineVm(Domain.Orders.OrderItem line) : ObservableObject
{
    public Domain.Orders.OrderItem Line { get; } = line;

    /// <summary>
    /// Starts at zero and holds the amount the user chooses to refund; Max exposes the item's
    /// RefundableQuantity.
    /// </summary>
    [ObservableProperty] private decimal _quantity;

    public string Name => Line.DisplayName(Infrastructure.Loc.Instance.IsArabic);
    public decimal Max => Line.RefundableQuantity;
    public string Bought => Fmt.Qty(Line.Quantity);
    /// <summary>
    /// Shows an empty string rather than zero when nothing has been refunded yet.
    /// </summary>
    public string AlreadyRefunded => Line.RefundedQuantity > 0 ? Fmt.Qty(Line.RefundedQuantity) : "";
    public string LineTotal => Fmt.Money(Line.LineTotal);
}
