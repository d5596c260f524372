/*
 * Holds the view models for the point-of-sale dialogs and their list rows. The discount dialog
 * keeps a live preview of the discount and the new total as the mode or value changes. It checks
 * the input on Apply before closing with a DiscountResult. The recall dialog loads open orders in
 * the background from its constructor, then filters and sorts them. It closes with the Order the
 * cashier picks. The payment line and method button classes wrap a PaymentMethodDefinition so a
 * list or button can show it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using GalreVik.App.Infrastructure;
using GalreVik.Application.Common;
using GalreVik.Application.Orders;
using GalreVik.Domain.Common;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Payments;
using GalreVik.Domain.Settings;

namespace GalreVik.App.ViewModels.Dialogs;

/// <summary>Manual discount (percent or fixed) with a reason. Closes with the discount info; <c>Discount</c>
/// null means "remove".</summary>
public sealed partial class DiscountDialogVm : DialogVm
{
    public DiscountDialogVm(string target, decimal baseAmount, DiscountInfo? current)
    {
        Title = L.F("Discount.Title", target);
        _base = baseAmount;
        BaseText = Fmt.MoneySymbol(baseAmount);
        // Fixed-amount mode is used only when the current discount is a fixed amount, so a new
        // discount starts in percent mode.
        IsPercent = current is not { Kind: DiscountKind.Amount };
        Value = current == null ? "" : Fmt.Number(current.Value);
        HasCurrent = current != null;
        foreach (var r in Ui.Services.GetRequiredService<ISettingsService>().Current<PosSettings>().DiscountReasons.Where(r => r.IsActive))
            Reasons.Add(new ReasonOption(r.Code, L.Name(r.NameEn, r.NameAr)));
        // Reason is null when there is no current discount or its code is no longer active, so
        // Apply will ask for a reason again.
        Reason = Reasons.FirstOrDefault(r => r.Code == current?.ReasonCode);
        // The generated setters skip the change handlers when a value equals its default, so the
        // preview is computed here explicitly.
        Recalc();
    }

    private readonly decimal _base;

    [ObservableProperty] private bool _isPercent = true;
    [ObservableProperty] private string _value = "";
    [ObservableProperty] private ReasonOption? _reason;
    [ObservableProperty] private string _note = "";
    [ObservableProperty] private string _resultText = "";

    public string BaseText { get; }
    public bool HasCurrent { get; }
    public ObservableCollection<ReasonOption> Reasons { get; } = [];
    public decimal[] Presets { get; } = [5, 10, 15, 20, 25, 50];

    public override double DialogWidth => 480;

    partial void OnIsPercentChanged(bool value) => Recalc();
    partial void OnValueChanged(string value) => Recalc();

    private void Recalc()
    {
        // An empty, unparsable, zero or negative value clears the preview instead of showing a
        // zero discount.
        if (!Fmt.TryParseDecimal(Value, out var v) || v <= 0) { ResultText = ""; return; }
        var d = OrderCalculator.DiscountAmount(new DiscountInfo { Kind = IsPercent ? DiscountKind.Percent : DiscountKind.Amount, Value = v }, _base, Fmt.Currency.Decimals);
        // The preview subtracts the rounded discount from the base, so it shows the total the
        // order would get.
        ResultText = "-" + Fmt.Money(d) + "  →  " + Fmt.MoneySymbol(_base - d);
    }

    /// <summary>
    /// A preset always switches to percent mode, so the 10 preset means 10 percent even after fixed
    /// mode was chosen.
    /// </summary>
    [RelayCommand] private void Preset(decimal value) { IsPercent = true; Value = Fmt.Number(value); }
    [RelayCommand] private void SetPercent() => IsPercent = true;
    [RelayCommand] private void SetAmount() => IsPercent = false;

    [RelayCommand]
    private void Apply()
    {
        // Clearing the error first removes an old message when the input is now valid.
        Error = null;
        // Apply uses the same value rule as the preview and also refuses a missing reason, so the
        // dialog stays open with an error.
        if (!Fmt.TryParseDecimal(Value, out var v) || v <= 0) { Error = L.T("Val.Number"); return; }
        if (Reason == null) { Error = L.T("Err.Reason.Required"); return; }
        Close(new DiscountResult(new DiscountInfo
        {
            Kind = IsPercent ? DiscountKind.Percent : DiscountKind.Amount,
            Value = v,
            ReasonCode = Reason.Code,
            Reason = string.IsNullOrWhiteSpace(Note) ? Reason.Text : Reason.Text + ": " + Note.Trim()
        }));
    }

    /// <summary>
    /// Remove closes without any validation and returns a null discount, which the caller treats as
    /// removing the discount.
    /// </summary>
    [RelayCommand] private void Remove() => Close(new DiscountResult(null));
}

/// <summary>Open orders to recall — on hold, or to merge into the current one (<paramref name="exclude"/>).</summary>
public sealed partial class RecallDialogVm : DialogVm
{
    public ObservableCollection<OrderSummaryVm> Orders { get; } = [];
    private readonly Guid? _exclude;

    public RecallDialogVm(Guid? exclude = null)
    {
        _exclude = exclude;
        Title = L.T(exclude == null ? "Pos.Recall" : "Pos.MergeWith");
        // The load runs without being awaited, and LoadAsync catches its own errors and shows them
        // through Error.
        _ = LoadAsync();
    }

    public override double DialogWidth => 720;

    private async Task LoadAsync()
    {
        try
        {
            var orders = await Ui.Services.GetRequiredService<IOrderService>().GetOpenOrdersAsync();
            // The filter drops the order being merged into and orders with no items. In merge mode
            // it also drops orders that already have a payment. Sorting puts held orders first,
            // then the newest.
            foreach (var o in orders.Where(o => o.Id != _exclude && o.Items.Count > 0 && (_exclude == null || o.PaidAmount == 0))
                                    .OrderByDescending(o => o.Status == OrderStatus.Held).ThenByDescending(o => o.CreatedAt))
                Orders.Add(new OrderSummaryVm(o));
        }
        catch (Exception ex) { Error = Ui.ErrorText(ex); }
    }

    /// <summary>
    /// The dialog returns the domain Order, not the row model.
    /// </summary>
    [RelayCommand] private void Pick(OrderSummaryVm order) => Close(order.Order);
}

/// <summary>Row model for the hold/recall list.</summary>
public sealed class OrderSummaryVm
{
    public OrderSummaryVm(Order order) => Order = order;

    public Order Order { get; }
    public string Number => $"{Order.Number}  #{Order.QueueNumber}";
    public string Type => Loc.Instance.Enum(Order.Type);
    /// <summary>
    /// The table label comes first, then the customer name, then an empty string.
    /// </summary>
    public string Where => Order.TableLabel ?? Order.CustomerName ?? "";
    public string Total => Fmt.Money(Order.Total);
    public string Time => Fmt.Time(Order.CreatedAt);
    public string Status => Loc.Instance.Enum(Order.Status);
    public string StatusKind => Order.Status == OrderStatus.Held ? "Warn" : "Info";
    public string Cashier => Order.CashierName;
    /// <summary>
    /// This counts ActiveItems, while the recall filter checks Items.Count.
    /// </summary>
    public int Items => Order.ActiveItems.Count();
}

/// <summary>One payment slice added to the sale.</summary>
public sealed class PaymentLineVm(PaymentMethodDefinition method, decimal amount, decimal tendered, string? reference, int points) : ObservableObject
{
    public PaymentMethodDefinition Method { get; } = method;
    public string Name => Loc.Instance.Name(Method.NameEn, Method.NameAr);
    public decimal Amount { get; } = amount;
    public decimal Tendered { get; } = tendered;
    public string? Reference { get; } = reference;
    public int Points { get; } = points;
    public string AmountText => Fmt.Money(Amount);

    /// <summary>
    /// Change text comes first, then points, then the reference. For example, 50 tendered against
    /// an amount of 42 shows the change as 8.
    /// </summary>
    public string Detail => Method.AllowsChange && Tendered > Amount
        ? Loc.Instance.F("Pay.TenderedChange", Fmt.Money(Tendered), Fmt.Money(Tendered - Amount))
        : Points > 0 ? Loc.Instance.F("Pay.Points", Points) : Reference ?? "";
}

public sealed partial class MethodButtonVm(PaymentMethodDefinition method) : ObservableObject
{
    public PaymentMethodDefinition Method { get; } = method;
    public string Name => Loc.Instance.Name(Method.NameEn, Method.NameAr);

    /// <summary>
    /// Card and Other share a glyph, and any other kind falls back to the last glyph.
    /// </summary>
    public string Icon => Method.Kind switch
    {
        PaymentKind.Cash => "\uE8EF", PaymentKind.Card or PaymentKind.Other => "\uE8C7",
        PaymentKind.Loyalty => "\uE734", _ => "\uE8A5"
    };

    /// <summary>
    /// Observable so the view can highlight the selected method.
    /// </summary>
    [ObservableProperty] private bool _isSelected;
}
