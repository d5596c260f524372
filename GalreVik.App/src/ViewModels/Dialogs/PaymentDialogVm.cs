/*
 * Builds one payment request for an order out of several lines entered by the cashier. Method
 * buttons pick how the next line is paid. The keypad, quick amounts and Exact fill the amount
 * text, and AddLine checks that text and appends a line whose applied amount never exceeds what is
 * still owed. Remaining, Change and IsComplete are worked out from the order and the lines on
 * every read, so Update must follow each change to Lines to refresh the bindings. Complete may add
 * the typed amount as a last line, then closes the dialog with a request that keeps one key for
 * the whole dialog.
 */
using System.Collections.ObjectModel;
using GalreVik.App.Infrastructure;
using GalreVik.Domain.Common;
using GalreVik.Domain.Customers;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Payments;
using GalreVik.Domain.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ap = GalreVik.Application.Payments;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;

namespace GalreVik.App.ViewModels.Dialogs;

/// <summary>
/// Diálogo de cobro. Permite pagos combinados (varias líneas): el cliente entrega
/// billetes y vale tarjeta juntos, el cajero los suma antes de cerrar la cuenta.
/// Las líneas en efectivo son las únicas que admiten vuelto.
/// </summary>
public sealed partial class PaymentDialogVm : DialogVm
{
    private readonly Order _order;
    private readonly LoyaltySettings _loyalty;
    // Una clave por apertura del diálogo, enviada con la solicitud de cobro.
    private readonly string _idempotencyKey = Guid.NewGuid().ToString("N");
    // Saldo de puntos del cliente, consultado al abrir el diálogo. Cero mientras carga.
    private int _customerPoints;

    public PaymentDialogVm(Order order)
    {
        _order = order;
        Title = L.F("Pay.Title", order.Number);
        // Read once per dialog; its PointValue turns points into money in PointsToMoney.
        _loyalty = Ui.Services.GetRequiredService<GalreVik.Application.Common.ISettingsService>().Current<LoyaltySettings>();

        foreach (var m in Ui.Services.GetRequiredService<Ap.IPaymentService>().ActiveMethods())
        {
            // Sin cliente identificado el método lealtad no se ofrece: no hay de dónde descontar.
            if (m.Kind == PaymentKind.Loyalty && order.CustomerId is null) continue;
            Methods.Add(new MethodButtonVm(m));
        }

        // Zero and negative quick amounts are dropped, so no button proposes them.
        QuickAmounts = Fmt.Currency.QuickCashAmounts.Where(a => a > 0).ToArray();
        SelectMethod(Methods.FirstOrDefault());
        // Set here as well because SelectMethod returns early when there are no active methods.
        Amount = Fmt.Number(Remaining);

        if (order.CustomerId is { } cid)
            _ = LoadPointsAsync(cid);
        Update();
    }

    private async Task LoadPointsAsync(Guid customerId)
    {
        Customer? customer = await Ui.Services.GetRequiredService<GalreVik.Application.Abstractions.IDataStore>().GetAsync<Customer>(customerId);
        // A customer that cannot be found leaves the balance at zero.
        _customerPoints = customer?.LoyaltyPoints ?? 0;
        OnPropertyChanged(nameof(PointsText));
    }

    public ObservableCollection<MethodButtonVm> Methods { get; } = new();
    public ObservableCollection<PaymentLineVm> Lines { get; } = new();
    public decimal[] QuickAmounts { get; }

    public override double DialogWidth => 860;
    public string TotalText => Fmt.MoneySymbol(_order.Total);
    public string AlreadyPaidText => Fmt.Money(_order.PaidAmount);
    public bool HasAlreadyPaid => _order.PaidAmount > 0;

    /// <summary>
    /// Example: total 50, already paid 10, lines adding to 25 gives 15. The result is clamped at
    /// zero.
    /// </summary>
    public decimal Remaining => Math.Max(0m, _order.Total - _order.PaidAmount - Lines.Sum(l => l.Amount));
    public string RemainingText => Fmt.MoneySymbol(Remaining);

    /// <summary>
    /// Only cash lines can have tendered above applied. Example: 20 tendered against 15 applied
    /// adds 5 of change.
    /// </summary>
    public decimal Change => Lines.Sum(l => Math.Max(0m, l.Tendered - l.Amount));
    public string ChangeText => Fmt.MoneySymbol(Change);
    /// <summary>
    /// At least one line is needed, so an order that was already fully paid does not count as
    /// complete here.
    /// </summary>
    public bool IsComplete => Remaining == 0m && Lines.Count > 0;

    /// <summary>
    /// Puntos disponibles del cliente y su valor en dinero.
    /// </summary>
    public string PointsText => L.F("Pay.CustomerPoints", _customerPoints, Fmt.Money(PointsToMoney(_customerPoints)));

    /// <summary>
    /// Example: 250 points at a point value of 0.04 give 10.00, rounded to the currency's decimals.
    /// </summary>
    private decimal PointsToMoney(int points) =>
        Money.Round(points * _loyalty.PointValue, Fmt.Currency.Decimals);
    public bool IsCash => Method?.Method.AllowsChange ?? false;
    /// <summary>
    /// Card kinds show the reference field even when the method does
    /// not require one. AddLine refuses a blank reference only when RequiresReference is set.
    /// </summary>
    public bool NeedsReference => Method?.Method.RequiresReference == true
        || Method?.Method.Kind is PaymentKind.Card;

    public bool IsLoyalty => Method?.Method.Kind == PaymentKind.Loyalty;
    public string AmountLabel => L.T(IsCash ? "Pay.Received" : "Pay.Amount");

    [ObservableProperty] private MethodButtonVm? _method;

    [ObservableProperty] private string _amount = "";
    [ObservableProperty] private string _reference = "";
    [ObservableProperty] private string _points = "";

    /// <summary>
    /// El importe mostrado es una propuesta: la primera tecla (salvo borrar) lo sustituye.
    /// Después, las teclas editan el valor normalmente. Los atajos y cada línea añadida
    /// vuelven a dejarlo como propuesta.
    /// </summary>
    private bool _fresh = true;

    /// <summary>Cualquier cambio manual en el importe retira los mensajes de validación previos.</summary>
    partial void OnAmountChanged(string value) => Error = null;

    [RelayCommand]
    private void SelectMethod(MethodButtonVm? method)
    {
        if (method is null) return;
        // Exactly one button stays highlighted.
        foreach (var m in Methods) m.IsSelected = m == method;
        Method = method;
        Error = null;
        // Al cambiar de método el importe por defecto es el total restante.
        Amount = Fmt.Number(Remaining);
        Reference = "";
        Points = "";
        OnPropertyChanged(nameof(IsCash));
        OnPropertyChanged(nameof(NeedsReference));
        OnPropertyChanged(nameof(IsLoyalty));
        OnPropertyChanged(nameof(AmountLabel));
    }

    [RelayCommand]
    private void Key(string key)
    {
        // The first key after a proposal replaces it, except backspace, which trims it. Example:
        // with "15.00" proposed, "5" gives "5" and "<" gives "15.0".
        if (_fresh && key != "<") Amount = "";
        _fresh = false;

        switch (key)
        {
            case "C": Amount = ""; break;
            case "<": Amount = Amount.Length > 0 ? Amount[..^1] : ""; break;
            case ".":
                // Allows one decimal point. A point typed first becomes "0.".
                if (!Amount.Contains('.'))
                    Amount = Amount.Length == 0 ? "0." : Amount + ".";
                break;
            default:
                // Caps the text at ten characters, the point included.
                if (Amount.Length < 10) Amount += key;
                break;
        }
    }

    [RelayCommand]
    private void Quick(decimal value)
    {
        _fresh = true;
        Amount = Fmt.Number(value);
        // For cash the quick amount is added at once as money handed over, and change follows. For
        // other methods it only fills the amount.
        if (IsCash) AddLine();
    }

    [RelayCommand]
    private void Exact()
    {
        Amount = Fmt.Number(Remaining);
        AddLine();
    }

    [RelayCommand]
    private void AddLine()
    {
        Error = null;
        if (Method is null) return;
        // No line is accepted once nothing remains, so cash change can only come from the line
        // that settles the bill.
        if (Remaining <= 0m) { Error = L.T("Pay.AlreadyCovered"); return; }

        var m = Method.Method;

        if (m.Kind == PaymentKind.Loyalty)
        {
            if (!int.TryParse(Points, out var pts) || pts <= 0) { Error = L.T("Val.Number"); return; }
            // Sólo puntos: la diferencia con el importe a cobrar la pone el cajero con otro
            // método en el mismo cobro, como en cualquiera combinado.
            if (pts > _customerPoints - Lines.Sum(l => l.Points)) { Error = L.T("Err.Loyalty.Insufficient"); return; }

            // Caps the money value at what remains while still recording every point entered.
            // Example: 300 points worth 12.00 against 8.00 remaining give a line of 8.00 carrying
            // 300 points.
            var amount = Math.Min(PointsToMoney(pts), Remaining);
            Lines.Add(new PaymentLineVm(m, amount, amount, null, pts));
        }
        else
        {
            if (!Fmt.TryParseDecimal(Amount, out var amount) || amount <= 0) { Error = L.T("Pay.InvalidAmount"); return; }
            // Refuses more decimals than the currency allows, such as 10.005 when two are allowed.
            if (Money.Round(amount, Fmt.Currency.Decimals) != amount) { Error = L.F("Err.Payment.Precision", Fmt.Currency.Decimals); return; }
            if (NeedsReference && m.RequiresReference && string.IsNullOrWhiteSpace(Reference)) { Error = L.T("Err.Payment.Reference"); return; }

            if (m.AllowsChange)
            {
                // El importe tecleado es lo entregado; si supera lo debido se calcula vuelto.
                var applied = Math.Min(amount, Remaining);
                // Example: with 37.50 remaining and 50 typed, the line applies 37.50, keeps 50 as
                // tendered, and Change shows 12.50.
                Lines.Add(new PaymentLineVm(m, applied, amount, null, 0));
            }
            else
            {
                // Los medios no pecuniarios no admiten vuelto: nunca más de lo que queda.
                if (amount > Remaining) { Error = L.F("Err.Payment.Exceeds", Fmt.Money(Remaining)); return; }
                // The reference is trimmed and a blank one is stored as null. Cash lines never
                // keep a reference.
                Lines.Add(new PaymentLineVm(m, amount, amount, string.IsNullOrWhiteSpace(Reference) ? null : Reference.Trim(), 0));
            }
        }

        // After each line the amount becomes a fresh proposal of the new remaining total.
        _fresh = true;
        Amount = Fmt.Number(Remaining);
        Reference = "";
        Points = "";
        Update();
    }

    [RelayCommand]
    private void RemoveLine(PaymentLineVm? line)
    {
        Lines.Remove(line!);
        // Removing a line raises Remaining, so the proposal is recomputed.
        Amount = Fmt.Number(Remaining);
        Update();
    }

    private void Update()
    {
        OnPropertyChanged(nameof(Remaining));
        OnPropertyChanged(nameof(RemainingText));
        OnPropertyChanged(nameof(Change));
        OnPropertyChanged(nameof(ChangeText));
        OnPropertyChanged(nameof(IsComplete));
    }

    [RelayCommand]
    private void Complete()
    {
        Error = null;

        // Permite cobrar directamente el importe tecleado sin paso intermedio de "añadir".
        if (Lines.Count == 0 || (Remaining > 0m && Fmt.TryParseDecimal(Amount, out var amount) && amount > 0 && Method is not null && !IsLoyalty))
        {
            // Runs when there are no lines yet, or when a positive amount is typed for a method
            // other than loyalty while something remains. A validation error stops the dialog from
            // closing.
            AddLine();
            if (Error is not null) return;
        }

        if (Lines.Count == 0) { Error = L.T("Err.Payment.Empty"); return; }

        // Tendered is sent only for methods that allow change and is zero for the rest. The key
        // stays the same for every attempt made from this dialog.
        Close(new Ap.PaymentRequest
        {
            OrderId = _order.Id,
            IdempotencyKey = _idempotencyKey,
            Lines = Lines.Select(l => new Ap.PaymentLine(
                l.Method.Code, l.Amount,
                l.Method.AllowsChange ? l.Tendered : 0m,
                l.Reference, l.Points)).ToList()
        });
    }
}
