/*
 * Holds everything the customer screen binds to: the order lines, the order title, the total, and
 * the paid and change texts shown after payment. ShowOrder rebuilds the lines from an order's
 * active items. ShowPaid calls ShowOrder first, then switches to the thank-you state and starts an
 * 8-second timer whose tick calls ShowOrder(null). While the thank-you view shows, a null order is
 * ignored, but a real order replaces that view at once.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using GalreVik.App.Infrastructure;
using GalreVik.Domain.Orders;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalreVik.App.ViewModels;

public sealed partial class CustomerDisplayVm : ObservableObject
{
    public ObservableCollection<CustomerLineVm> Lines { get; } = [];

    [ObservableProperty] private bool _hasOrder;
    [ObservableProperty] private bool _showThanks;
    [ObservableProperty] private bool _hasChange;
    [ObservableProperty] private string _restaurantName = "";
    [ObservableProperty] private string _orderTitle = "";
    [ObservableProperty] private string _total = "";
    [ObservableProperty] private string _paidText = "";
    [ObservableProperty] private string _changeText = "";

    private readonly DispatcherTimer _thanksTimer = new() { Interval = System.TimeSpan.FromSeconds(8) };

    /// <summary>
    /// DispatcherTimer repeats until stopped, so the tick stops it before anything else.
    /// </summary>
    public CustomerDisplayVm() => _thanksTimer.Tick += (_, _) => { _thanksTimer.Stop(); ShowThanks = false; ShowOrder(null); };

    public void ShowOrder(Order? order)
    {
        // Only a null order is blocked here; a real order passes, stops the timer and clears the
        // thank-you state below.
        if (ShowThanks && order is null) return;        // لا قطع لشاشة الشكر
        _thanksTimer.Stop();
        ShowThanks = false;
        Lines.Clear();
        var arabic = Loc.Instance.IsArabic;
        if (order is not null)
            foreach (var i in order.ActiveItems.OrderBy(i => i.LineNo))
            {
                // Null rather than an empty string when there are no modifiers; names are joined
                // with the Arabic comma.
                var mods = i.Modifiers.Count == 0 ? null
                    : string.Join("، ", i.Modifiers.Select(m => m.DisplayName(arabic)));
                Lines.Add(new CustomerLineVm(Fmt.Qty(i.Quantity), i.DisplayName(arabic), mods,
                                             Fmt.Money(i.GrossAmount)));
            }
        // An order whose items are all inactive leaves no lines, so it counts as no order.
        HasOrder = Lines.Count > 0;
        OrderTitle = order is null ? "" : Loc.Instance.F("Cd.OrderTitle", order.QueueNumber);
        // With no order the total still shows, formatted as zero with the currency symbol.
        Total = Fmt.MoneySymbol(order?.Total ?? 0m);
    }

    public void ShowPaid(Order order, decimal change)
    {
        // The order is non-null, so ShowOrder passes its guard even during a thank-you view and
        // resets ShowThanks; the flag is set again below, after it.
        ShowOrder(order);
        PaidText = Fmt.MoneySymbol(order.Total);
        HasChange = change > 0m;
        ChangeText = Fmt.MoneySymbol(change);
        ShowThanks = true;                              // يثبت 8 ثوانٍ ثم يعود إلى الشعار
        // Stop before Start restarts the full interval when a second payment arrives during the
        // thank-you view.
        _thanksTimer.Stop();
        _thanksTimer.Start();
    }
}
