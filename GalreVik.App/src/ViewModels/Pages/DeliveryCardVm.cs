/*
 * Wraps a Delivery in display text for a card and groups cards into titled columns. Every card
 * property reads the wrapped Delivery when it is read, so values such as elapsed minutes are
 * computed at binding time rather than stored.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using GalreVik.App.Controls;
using GalreVik.App.Infrastructure;
using GalreVik.Application.Customers;
using GalreVik.Application.Staff;
using GalreVik.Domain.Common;
using GalreVik.Domain.Customers;
using GalreVik.Hardware.Printing;
using CommunityToolkit.Mvvm.Input;

namespace GalreVik.App.ViewModels.Pages;

public sealed class DeliveryCardVm
{
    public DeliveryCardVm(Delivery delivery) => Delivery = delivery;
    public Delivery Delivery { get; }

    public string Number => Delivery.OrderNumber;
    /// <summary>
    /// Trim removes the two-space separator when the name or the phone is empty.
    /// </summary>
    public string Customer => (Delivery.CustomerName + "  " + Delivery.Phone).Trim();
    public string Address => Delivery.Address;
    public string Driver => Delivery.DriverName ?? Loc.Instance.T("Delivery.NoDriver");
    public string Status => Loc.Instance.Enum(Delivery.Status);
    public string StatusKey => Delivery.Status.ToString();
    /// <summary>
    /// Elapsed minutes are truncated, so 14.8 minutes shows as 14. The value only changes when it
    /// is read again.
    /// </summary>
    public string Time => $"{Fmt.Time(Delivery.CreatedAt)} · {(int)(DateTime.Now - Delivery.CreatedAt).TotalMinutes} {Loc.Instance.T("Common.Min")}";
    public string? Collect => Delivery.AmountToCollect > 0 ? Loc.Instance.F("Delivery.Collect", Fmt.Money(Delivery.AmountToCollect)) : null;
    public string Fee => Fmt.Money(Delivery.Fee);
    public string? Notes => Delivery.Notes;
    /// <summary>
    /// This depends on the enum order: every non-negative status declared before OutForDelivery can
    /// still be dispatched.
    /// </summary>
    public bool CanDispatch => Delivery.Status >= 0 && Delivery.Status < DeliveryStatus.OutForDelivery;
    public bool CanDeliver => Delivery.Status == DeliveryStatus.OutForDelivery;
}

public sealed class DeliveryColumnVm
{
    public DeliveryColumnVm(string title, string key) { Title = title; Key = key; Cards = new(); }
    public string Title { get; }
    public string Key { get; }
    public ObservableCollection<DeliveryCardVm> Cards { get; }
}
