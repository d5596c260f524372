/*
 * Builds the delivery board page by loading board entries and drivers from the delivery service
 * and grouping the entries into fixed status columns. Its commands either show a form dialog whose
 * save callback calls the service, or call the service through RunAsync, and they reload the board
 * only when that reports success. Two event-bus subscriptions made in the constructor also trigger
 * full reloads on the UI thread, and OnLeave releases them.
 */
using System.Collections.ObjectModel;
using GalreVik.App.Infrastructure;
using GalreVik.Application.Abstractions;
using GalreVik.Application.Customers;
using GalreVik.Application.Security;
using GalreVik.Domain.Customers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>
/// The delivery board: columns by lifecycle status, each order as a card with its
/// action buttons (assign driver / dispatch / mark delivered). Refreshed by events.
/// </summary>
public sealed partial class DeliveryVm : PageVm
{
    private readonly Application.Customers.IDeliveryService _delivery;
    private readonly IAuthorizationService _authz;
    /// <summary>
    /// These handles are kept only so OnLeave can dispose them.
    /// </summary>
    private readonly IDisposable _deliverySubscription;
    private readonly IDisposable _kitchenSubscription;

    public ObservableCollection<DeliveryColumnVm> Columns { get; } = new();
    public ObservableCollection<Driver> Drivers { get; } = new();

    public DeliveryVm(Application.Customers.IDeliveryService delivery, IAuthorizationService authz, IEventBus events)
    {
        _delivery = delivery;
        _authz = authz;
        // A DeliveryChanged or KitchenChanged event reloads the whole board. The reload is posted
        // to the UI thread because LoadAsync rebuilds collections bound to the view, and the event
        // may be raised on another thread.
        _deliverySubscription = events.Subscribe<DeliveryChanged>(e =>
        {
            UiThread.Post(() => _ = LoadAsync());
        });
        _kitchenSubscription = events.Subscribe<KitchenChanged>(e =>
        {
            UiThread.Post(() => _ = LoadAsync());
        });
    }

    public override string TitleKey => "Nav.Delivery";

    /// <summary>Whether the user manages deliveries.</summary>
    public bool CanManage => _authz.Has("delivery.manage");

    [ObservableProperty]
    private bool _showFinished;

    /// <summary>
    /// Toggling ShowFinished reloads the board because the flag changes both the query and whether
    /// the Done column is built.
    /// </summary>
    partial void OnShowFinishedChanged(bool value) => _ = LoadAsync();

    public override async Task LoadAsync(object? parameter = null)
    {
        await RunAsync(async () =>
        {
            var board = await _delivery.GetBoardAsync(ShowFinished);
            // Drivers are refreshed together with the board so AssignDriver's choice list reflects
            // the latest drivers.
            var drivers = await _delivery.GetDriversAsync(true);
            Drivers.Clear();
            foreach (var d in drivers)
            {
                Drivers.Add(d);
            }

            // Columns are rebuilt from scratch on every load. New and Preparing entries fill the New
            // column, and Delivered and Cancelled share Done; an entry whose status is in none of
            // the arrays gets no card.
            Columns.Clear();
            (string Key, DeliveryStatus[] Statuses)[] defs =
            {
                ("Delivery.ColNew", new[] { DeliveryStatus.New, DeliveryStatus.Preparing }),
                ("Delivery.ColReady", new[] { DeliveryStatus.Ready }),
                ("Delivery.ColOut", new[] { DeliveryStatus.OutForDelivery }),
                ("Delivery.ColDone", new[] { DeliveryStatus.Delivered, DeliveryStatus.Cancelled }),
            };
            foreach (var def in defs)
            {
                // With ShowFinished false, only the New, Ready and Out columns are built.
                if (def.Key == "Delivery.ColDone" && !ShowFinished)
                {
                    continue;
                }

                var col = new DeliveryColumnVm(L.T(def.Key), def.Key);
                // Cards keep the order in which the board returned the entries.
                foreach (var d in board.Where(x => def.Statuses.Contains(x.Status)))
                {
                    col.Cards.Add(new DeliveryCardVm(d));
                }

                Columns.Add(col);
            }
        });
    }

    public override void OnLeave()
    {
        // The subscriptions are created only in the constructor, so this instance receives no
        // further events after leaving.
        _deliverySubscription.Dispose();
        _kitchenSubscription.Dispose();
    }

    [RelayCommand]
    private async Task AssignDriver(DeliveryCardVm card)
    {
        var form = new FormVm();
        // The list starts with a None option whose value is null, letting the user choose no
        // driver, which is passed on as a null Guid?. Only active drivers are offered, labelled
        // "name · phone", and the card's current DriverId is preselected.
        var choice = form.Add(new ChoiceFieldVm
        {
            Label = L.T("Delivery.Driver"),
            Span = 2,
        }.With(new[] { new Option(null, L.T("Common.None")) }
            .Concat(Drivers.Where(d => d.IsActive).Select(d => new Option(d.Id, $"{d.Name} · {d.Phone}")))
            .ToArray(), card.Delivery.DriverId));
        // The assignment runs only as the save callback, and the dialog title is formatted with
        // the card's number.
        var ok = await Ui.ShowAsync(new FormDialogVm(L.F("Delivery.AssignFor", new object[] { card.Number }), form, () =>
            _delivery.AssignDriverAsync(card.Delivery.Id, choice.Get<Guid?>()), width: 440));
        if (ok is true)
        {
            await LoadAsync();
        }
    }

    [RelayCommand]
    private async Task Dispatch(DeliveryCardVm card)
    {
        // When RunAsync reports failure, it returns false and the board is left as it is.
        if (await RunAsync(() => _delivery.SetStatusAsync(card.Delivery.Id, DeliveryStatus.OutForDelivery),
            "Delivery.Dispatched"))
        {
            await LoadAsync();
        }
    }

    [RelayCommand]
    private async Task Delivered(DeliveryCardVm card)
    {
        if (await RunAsync(() => _delivery.SetStatusAsync(card.Delivery.Id, DeliveryStatus.Delivered),
            "Delivery.DeliveredDone"))
        {
            await LoadAsync();
        }
    }

    [RelayCommand]
    private Task OpenOrder(DeliveryCardVm card) => Ui.ShowAsync(new OrderDetailsDialogVm(card.Delivery.OrderId));

    [RelayCommand]
    private async Task Pay(DeliveryCardVm card)
    {
        // open the order in the register
        await Ui.NavigateAsync("pos", new PosOpenOrder(card.Delivery.OrderId));
    }

    [RelayCommand]
    private async Task EditDetails(DeliveryCardVm card)
    {
        var form = new FormVm();
        // Only the address is required and it is capped at 400 characters; phone and notes may be
        // left empty, and a null Notes value is shown as empty text.
        var phone = form.Add(new TextFieldVm { Label = L.T("Col.Phone"), Value = card.Delivery.Phone, LeftToRight = true });
        var address = form.Add(new TextFieldVm
        {
            Label = L.T("Col.Address"), Value = card.Delivery.Address, Required = true, Span = 2, Multiline = true, MaxLength = 400,
        });
        var notes = form.Add(new TextFieldVm { Label = L.T("Common.Notes"), Value = card.Delivery.Notes ?? "", Span = 2 });
        // The service receives the fields in the order address, phone, notes, which differs from
        // the form order.
        var ok = await Ui.ShowAsync(new FormDialogVm(L.F("Delivery.EditFor", new object[] { card.Number }), form,
            () => _delivery.UpdateDetailsAsync(card.Delivery.Id, address.Value, phone.Value, notes.Value), width: 560));
        if (ok is true)
        {
            await LoadAsync();
        }
    }

    [RelayCommand]
    private async Task ManageDrivers()
    {
        // The reload runs whatever the dialog returns, because each driver edit is saved inside
        // that dialog on its own.
        await Ui.ShowAsync(new DriversDialogVm());
        await LoadAsync();
    }
}
