/*
 * Runs the till's order screen. It holds one current Order, and every edit sends a request to
 * IOrderService and passes the returned Order through SetOrder. OnOrderChanged then rebuilds the
 * line list and raises change notices for every value derived from the order. Menu, kitchen and
 * shift events from the bus and barcode scans are posted to the UI thread before they touch bound
 * state. A static resume slot lets a later instance reopen the same user's unfinished order.
 * Voids, discounts, price changes and the drawer go through RunWithApprovalAsync.
 */
using System.Collections.ObjectModel;
using GalreVik.App.Infrastructure;
using GalreVik.App.ViewModels.Dialogs;
using GalreVik.Application.Abstractions;
using GalreVik.Application.Cash;
using GalreVik.Application.Common;
using GalreVik.Application.Hardware;
using GalreVik.Application.Menu;
using GalreVik.Application.Orders;
using GalreVik.Application.Payments;
using GalreVik.Application.Printing;
using GalreVik.Application.Security;
using GalreVik.Domain.Common;
using GalreVik.Domain.Customers;
using GalreVik.Domain.Menu;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GalreVik.App.ViewModels.Pages;

public sealed partial class PosVm : PageVm
{
    private readonly IMenuService _menu;
    private readonly IOrderService _orders;
    private readonly ICheckoutService _checkout;
    private readonly IPrintService _print;
    private readonly IDrawerController _drawer;
    private readonly IShiftService _shifts;
    private readonly ISettingsService _settings;
    private readonly ISessionContext _session;
    private readonly IAuthorizationService _authz;
    private readonly IBarcodeScannerService _scanner;
    private readonly CustomerDisplayService _customerDisplay;

    /// <summary>
    /// The cached menu from ReloadMenuAsync. It stays null until the first load succeeds, and
    /// FilterItems, LoadTopSellersAsync and EditLine stop early while it is null.
    /// </summary>
    private PosMenu? _posMenu;

    /// <summary>
    /// Static, so it outlives this instance. OnOrderChanged writes it and LoadAsync reads it when
    /// opened without a parameter. It holds the signed-in user and an order that is neither final
    /// nor paid.
    /// </summary>
    private static (Guid UserId, Guid OrderId)? s_resume;

    /// <summary>
    /// Filled only in the constructor and disposed in OnLeave.
    /// </summary>
    private readonly List<IDisposable> _subscriptions = [];

    public PosVm(IMenuService menu,
                 IOrderService orders,
                 ICheckoutService checkout,
                 IPrintService print,
                 IDrawerController drawer,
                 IShiftService shifts,
                 ISettingsService settings,
                 ISessionContext session,
                 IAuthorizationService authz,
                 IBarcodeScannerService scanner,
                 IEventBus events,
                 CustomerDisplayService customerDisplay)
    {
        _customerDisplay = customerDisplay;
        _menu = menu;
        _orders = orders;
        _checkout = checkout;
        _print = print;
        _drawer = drawer;
        _shifts = shifts;
        _settings = settings;
        _session = session;
        _authz = authz;
        _scanner = scanner;

        // The bus callbacks post to the UI thread before touching bound collections. Their tasks
        // are discarded, so ReloadMenuAsync and RefreshShiftAsync catch their own exceptions.
        _subscriptions.Add(events.Subscribe<MenuChanged>(e => UiThread.Post(() => _ = ReloadMenuAsync())));
        _subscriptions.Add(events.Subscribe<KitchenChanged>(e => UiThread.Post(() => OnKitchenChanged(e))));
        _subscriptions.Add(events.Subscribe<ShiftChanged>(e => UiThread.Post(() => _ = RefreshShiftAsync())));
        // Unhooked in OnLeave. After that this instance no longer reacts to scans.
        _scanner.Scanned += OnScanned;
    }

    public override string TitleKey => "Nav.Pos";

    public ObservableCollection<CategoryTileVm> Categories { get; } = [];
    public ObservableCollection<ItemTileVm> Items { get; } = [];
    public ObservableCollection<ItemTileVm> TopSellers { get; } = [];
    public ObservableCollection<OrderLineVm> Lines { get; } = [];
    public ObservableCollection<OrderType> OrderTypes { get; } = [];
    public bool HasTopSellers => TopSellers.Count > 0;
    /// <summary>
    /// PendingQuantity is the multiplier for the next item added, so any value other than 1 counts
    /// as pending.
    /// </summary>
    public bool HasPendingQuantity => PendingQuantity != 1;
    public string PendingQuantityText => "× " + Fmt.Qty(PendingQuantity);

    [ObservableProperty]
    private CategoryTileVm? _selectedCategory;

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    private Order? _order;

    [ObservableProperty]
    private OrderLineVm? _selectedLine;

    [ObservableProperty]
    private OrderType _orderType;

    [ObservableProperty]
    private bool _shiftOpen = true;

    [ObservableProperty]
    private int _heldCount;

    /// <summary>Shown when an order is ready in the kitchen.</summary>
    [ObservableProperty]
    private string? _readyNotice;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PendingQuantityText), nameof(HasPendingQuantity))]
    private decimal _pendingQuantity = 1;

    public bool HasOrder => Order is not null;
    public bool HasLines => Lines.Count > 0;
    public string OrderNumber => Order is null ? L.T("Pos.NewOrder") : $"{Order.Number}  ·  #{Order.QueueNumber}";
    public string TableText => Order?.TableLabel ?? "";
    public string CustomerText => Order?.CustomerName is null ? "" : Order.CustomerName + " " + Order.CustomerPhone;
    public string GuestsText => Order is { Guests: > 0 } ? Order.Guests.ToString() : "";
    public bool HasTable => TableText.Length > 0;
    public bool HasCustomer => CustomerText.Length > 0;
    public bool HasGuests => GuestsText.Length > 0;
    public bool HasNote => !string.IsNullOrWhiteSpace(Order?.Notes);
    public bool IsPriority => Order?.Priority > 0;

    public string Subtotal => Fmt.Money(Order?.Subtotal ?? 0m);
    /// <summary>
    /// Sums line-level and order-level discounts. For example, 2 off items and 5 off the order give
    /// 7, which makes ShowDiscount true and Discount read as minus 7.
    /// </summary>
    public decimal DiscountValue => (Order?.ItemDiscountTotal ?? 0m) + (Order?.OrderDiscountTotal ?? 0m);
    public string Discount => "-" + Fmt.Money(DiscountValue);
    public string ServiceCharge => Fmt.Money(Order?.ServiceCharge ?? 0m);
    public string Tax => Fmt.Money(Order?.Tax ?? 0m);
    public string DeliveryFee => Fmt.Money(Order?.DeliveryFee ?? 0m);
    public string Total => Fmt.MoneySymbol(Order?.Total ?? 0m);
    public string Paid => Fmt.Money(Order?.PaidAmount ?? 0m);
    public string Balance => Fmt.Money(Order?.Balance ?? 0m);
    public bool ShowDiscount => DiscountValue > 0;
    public bool ShowService => (Order?.ServiceCharge ?? 0m) > 0;
    public bool ShowTax => (Order?.Tax ?? 0m) > 0;
    public bool ShowDelivery => Order?.Type == OrderType.Delivery;
    public bool ShowPaid => (Order?.PaidAmount ?? 0m) > 0;
    public string? OrderNotes => Order?.Notes;

    public bool CanPay => _authz.Has("payment.take");
    /// <summary>
    /// Always enabled. The reason prompt and RunWithApprovalAsync in OpenDrawer gate the action
    /// instead.
    /// </summary>
    public bool CanOpenDrawer => true;

    public string KitchenText => Order is not null && Order.KitchenState != KitchenState.NotSent
        ? L.Enum(Order.KitchenState)
        : "";

    /// <summary>
    /// Compares by reference, so only the chosen tile is marked selected, and a null value unmarks
    /// all of them.
    /// </summary>
    partial void OnSelectedCategoryChanged(CategoryTileVm? value)
    {
        foreach (var category in Categories)
        {
            category.IsSelected = ReferenceEquals(category, value);
        }

        FilterItems();
    }

    partial void OnSearchTextChanged(string value) => FilterItems();

    partial void OnOrderChanged(Order? value)
    {
        _customerDisplay.ShowOrder(value);
        if (_session.Current is { } user)
        {
            // Only touched while a user is signed in. A null, final or paid order clears the slot,
            // so only an order still in progress can be resumed.
            s_resume = value is null || value.IsFinal || value.PaymentState == PaymentState.Paid
                ? null
                : (user.UserId, value.Id);
        }

        // Lines is rebuilt from scratch in LineNo order. Any OrderLineVm held from before this
        // point is a different object afterwards.
        Lines.Clear();
        if (value is not null)
        {
            foreach (var item in value.Items.OrderBy(i => i.LineNo))
            {
                Lines.Add(new OrderLineVm(item));
            }

            // Keeps the type selector in step with the loaded order. When the order becomes null,
            // the last type stays for the next new order.
            OrderType = value.Type;
        }

        // These properties are computed from Order rather than stored, so each needs an explicit
        // notice. A new order-derived property must be added to this list or the view will not
        // refresh it.
        foreach (var name in new[]
                 {
                     nameof(HasOrder), nameof(HasLines), nameof(OrderNumber), nameof(TableText), nameof(CustomerText),
                     nameof(GuestsText), nameof(Subtotal), nameof(Discount), nameof(ServiceCharge), nameof(Tax),
                     nameof(DeliveryFee), nameof(Total), nameof(Paid), nameof(Balance), nameof(ShowDiscount),
                     nameof(ShowService), nameof(ShowTax), nameof(ShowDelivery), nameof(ShowPaid), nameof(OrderNotes),
                     nameof(KitchenText), nameof(DiscountValue), nameof(HasTable), nameof(HasCustomer),
                     nameof(HasGuests), nameof(HasNote), nameof(IsPriority),
                 })
        {
            OnPropertyChanged(name);
        }
    }

    private void SetOrder(Order? order, Guid? selectLine = null)
    {
        // The id is captured before Order is assigned because the assignment rebuilds Lines.
        // Without a requested id, the previous selection is found again by id. If that line is
        // gone, the last non-voided line is selected instead.
        var selected = selectLine ?? SelectedLine?.Id;
        Order = order;
        SelectedLine = selected is { } id ? Lines.FirstOrDefault(l => l.Id == id) : null;
        SelectedLine ??= Lines.LastOrDefault(l => !l.IsVoided);
    }

    public override async Task LoadAsync(object? parameter = null)
    {
        // Builds the selectable types from settings. If the configured default is not enabled, the
        // first enabled type is used, or the enum default when none are enabled.
        OrderTypes.Clear();
        foreach (var t in _settings.Current<PosSettings>().EnabledOrderTypes)
        {
            OrderTypes.Add(t);
        }

        OrderType = OrderTypes.Contains(_settings.Current<PosSettings>().DefaultOrderType)
            ? _settings.Current<PosSettings>().DefaultOrderType
            : OrderTypes.FirstOrDefault();

        // Menu, shift state and the held count are loaded one after another before the parameter
        // opens or creates an order.
        await ReloadMenuAsync();
        await RefreshShiftAsync();
        await RefreshHeldAsync();

        switch (parameter)
        {
            case PosOpenOrder open:
                await RunAsync(async () => SetOrder(await _orders.GetAsync(open.OrderId)));
                break;

            // A table chosen elsewhere starts a dine-in order on that table at once.
            case PosNewTableOrder newTable:
                await RunAsync(async () =>
                {
                    OrderType = OrderType.DineIn;
                    SetOrder(await _orders.CreateAsync(new NewOrderRequest
                    {
                        Type = OrderType.DineIn,
                        TableIds = [newTable.TableId],
                    }));
                });
                break;

            case null:
                // Resumes only for the same user. The order is fetched again because it may have
                // been finished, held or paid since. Any such state, or any failure, clears the
                // slot.
                if (s_resume is { } resume && resume.UserId == _session.Current?.UserId)
                {
                    try
                    {
                        var existing = await _orders.GetAsync(resume.OrderId);
                        if (existing is not null && !existing.IsFinal
                            && existing.Status is not OrderStatus.Held
                            && existing.PaymentState != PaymentState.Paid)
                        {
                            SetOrder(existing);
                        }
                        else
                        {
                            s_resume = null;
                        }
                    }
                    catch
                    {
                        s_resume = null;
                    }
                }
                break;
        }
    }

    public override void OnLeave()
    {
        // Subscriptions are added only in the constructor, so after this runs this instance
        // receives no more bus events or scans.
        foreach (var subscription in _subscriptions)
        {
            subscription.Dispose();
        }

        _subscriptions.Clear();
        _scanner.Scanned -= OnScanned;
    }

    private async Task ReloadMenuAsync()
    {
        try
        {
            // Any failure in this method, including the top-seller load that follows, is shown
            // through ShowErrorAsync and not thrown to the bus callback.
            _posMenu = await _menu.GetPosMenuAsync();
            var selectedId = SelectedCategory?.Id;
            Categories.Clear();
            // A synthetic first tile for the whole menu, built with an empty Guid.
            Categories.Add(new CategoryTileVm(new MenuCategory { Id = Guid.Empty, NameEn = "All", NameAr = "الكل" }));
            var position = 0;
            foreach (var category in _posMenu.Categories)
            {
                // Colours come from position, so categories keep their colours as long as their
                // order on the menu is unchanged.
                Categories.Add(new CategoryTileVm(category, CategoryPalette.ForPosition(position++)));
            }

            // Restores the previous category by id. Otherwise it takes the first tile with an id,
            // then the first tile of all.
            SelectedCategory = Categories.FirstOrDefault(c => c.Id == selectedId)
                               ?? Categories.FirstOrDefault(c => c.Id is not null)
                               ?? Categories[0];
            // Called explicitly so Items reflects the new _posMenu even when the selection setter
            // sees no change.
            FilterItems();
            await LoadTopSellersAsync();
        }
        catch (Exception ex)
        {
            await Ui.ShowErrorAsync(ex);
        }
    }

    /// <summary>The most ordered items, for quick access.</summary>
    private async Task LoadTopSellersAsync()
    {
        // Service ids are matched against the cached menu, and ids no longer on the menu are
        // skipped. A failure is only logged, because this strip is optional. HasTopSellers is
        // raised in finally because the list was cleared either way.
        TopSellers.Clear();
        try
        {
            if (_posMenu is null)
            {
                return;
            }

            var colors = Categories.Where(c => c.Id is not null)
                                   .ToDictionary(c => c.Id!.Value, c => c.Color);
            var showImages = _settings.Current<PosSettings>().ShowItemImages;

            foreach (var id in await _menu.GetTopSellingItemIdsAsync(8, 30))
            {
                var item = _posMenu.Items.FirstOrDefault(i => i.Id == id);
                if (item is not null)
                {
                    TopSellers.Add(new ItemTileVm(item, showImages, colors.GetValueOrDefault(item.CategoryId)));
                }
            }
        }
        catch (Exception ex)
        {
            UiServices.Instance.Log?.Warn("Top sellers could not be loaded", null, ex);
        }
        finally
        {
            OnPropertyChanged(nameof(HasTopSellers));
        }
    }

    private void FilterItems()
    {
        Items.Clear();
        if (_posMenu is null)
        {
            return;
        }

        // Non-empty search text takes priority over the category filter. A tile whose Id is null
        // shows every item.
        var text = SearchText.Trim();
        IEnumerable<MenuItem> items = _posMenu.Items;

        if (text.Length > 0)
        {
            // English name and SKU match case-insensitively and the Arabic name by plain Contains.
            // The barcode must be an exact match.
            items = items.Where(i =>
                i.NameEn.Contains(text, StringComparison.OrdinalIgnoreCase) ||
                i.NameAr.Contains(text) ||
                (i.Sku?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false) ||
                i.Barcode == text);
        }
        else if (SelectedCategory?.Id is { } categoryId)
        {
            items = items.Where(i => i.CategoryId == categoryId);
        }

        var showImages = _settings.Current<PosSettings>().ShowItemImages;
        var colors = Categories.Where(c => c.Id is not null)
                               .ToDictionary(c => c.Id!.Value, c => c.Color);
        foreach (var item in items)
        {
            // Items whose category is missing from the tiles get the default colour from
            // GetValueOrDefault.
            Items.Add(new ItemTileVm(item, showImages, colors.GetValueOrDefault(item.CategoryId)));
        }
    }

    [RelayCommand]
    private void SelectCategory(CategoryTileVm category)
    {
        // Cleared first because any search text would override the category filter that is chosen
        // next.
        SearchText = "";
        SelectedCategory = category;
    }

    private async Task RefreshShiftAsync()
    {
        try
        {
            // The shift service is asked only when settings require an open shift. An error counts
            // as closed.
            ShiftOpen = !_settings.Current<PosSettings>().RequireOpenShift
                        || await _shifts.GetCurrentAsync() is not null;
        }
        catch
        {
            ShiftOpen = false;
        }
    }

    private async Task RefreshHeldAsync()
    {
        try
        {
            // Feeds the held-orders count. A failure shows zero instead of an error.
            HeldCount = (await _orders.GetHeldOrdersAsync()).Count;
        }
        catch
        {
            HeldCount = 0;
        }
    }

    private void OnKitchenChanged(KitchenChanged e)
    {
        // Any order becoming ready raises the notice, but only the order on screen is reloaded.
        if (e.State is KitchenState.Ready)
        {
            ReadyNotice = L.F("Pos.OrderReady", e.OrderNumber);
        }

        if (Order?.Id == e.OrderId)
        {
            _ = RunAsync(async () => SetOrder(await _orders.GetAsync(e.OrderId)));
        }
    }

    [RelayCommand]
    private void DismissNotice() => ReadyNotice = null;

    [RelayCommand]
    private async Task OpenShift()
    {
        await Ui.NavigateAsync("cash");
    }

    private async Task<Order?> EnsureOrderAsync()
    {
        // An editable current order is reused. A non-editable one is dropped first, so the screen
        // clears even if creating the new order is cancelled below.
        if (Order is { IsEditable: true })
        {
            return Order;
        }

        if (Order is { IsEditable: false })
        {
            SetOrder(null);
        }

        var request = new NewOrderRequest { Type = OrderType };
        // Dine-in needs a table. A cancelled picker returns null and creates nothing.
        if (OrderType == OrderType.DineIn)
        {
            var table = await Ui.ShowAsync<Guid?>(new TablePickerDialogVm());
            if (!table.HasValue)
            {
                return null;
            }

            request = new NewOrderRequest { Type = OrderType.DineIn, TableIds = [table.Value] };
        }

        Order? created = null;
        // created stays null when RunAsync does not complete the call, so callers get null and
        // stop.
        await RunAsync(async () => created = await _orders.CreateAsync(request));
        if (created is not null)
        {
            SetOrder(created);
        }

        return created;
    }

    [RelayCommand]
    private async Task NewOrder()
    {
        var current = Order;
        // An editable order with no items is discarded on the service, so empty orders are not
        // left behind.
        if (current is { Items.Count: 0, IsEditable: true })
        {
            await RunAsync(() => _orders.DiscardEmptyAsync(current.Id));
        }

        SetOrder(null);
        SearchText = "";
        ReadyNotice = null;
    }

    [RelayCommand]
    private async Task SetType(OrderType type)
    {
        // Without an order, only the local type changes. EnsureOrderAsync uses it when the first
        // item is added.
        if (Order is null)
        {
            OrderType = type;
            return;
        }

        if (type == Order.Type)
        {
            return;
        }

        // Switching to dine-in needs a table first, and the order moves to it through
        // TransferTableAsync. A cancelled picker restores OrderType, which the selector may
        // already have changed.
        if (type == OrderType.DineIn && Order.TableIds.Count == 0)
        {
            var table = await Ui.ShowAsync<Guid?>(new TablePickerDialogVm());
            if (!table.HasValue)
            {
                OrderType = Order.Type;
                return;
            }

            await RunAsync(async () =>
            {
                SetOrder(await _orders.TransferTableAsync(Order!.Id, table.Value));
            });
        }

        // If the type change fails, the selector goes back to the order's actual type.
        if (!await RunAsync(async () =>
            {
                SetOrder(await _orders.SetDetailsAsync(Order!.Id, new OrderDetails { Type = type }));
            }))
        {
            OrderType = Order.Type;
        }
    }

    [RelayCommand]
    private async Task AddItem(ItemTileVm tile)
    {
        // Stops out-of-stock tiles before any dialog or order creation.
        if (tile.OutOfStock)
        {
            Ui.Toast(L.F("Err.Menu.OutOfStock", tile.Name), ToastKind.Warning);
            return;
        }

        await AddMenuItemAsync(tile.Item, null);
    }

    /// <summary>Opens the modifier dialog when the item needs a decision; otherwise adds it as is.</summary>
    private async Task AddMenuItemAsync(MenuItem item, ItemVariant? variant)
    {
        // The dialog opens only when no variant was given and the item has more than one active
        // variant, modifier groups or an open price. A scan that supplies a variant skips it even
        // when groups exist.
        var quantity = PendingQuantity;
        var groups = _posMenu?.GroupsFor(item).ToList() ?? [];
        var variants = item.Variants.Where(v => v.IsActive).ToList();

        AddItemRequest? request;
        if (variant is null && (variants.Count > 1 || groups.Count > 0 || item.OpenPrice))
        {
            var dialog = new ModifierDialogVm(item, groups, null) { Quantity = quantity };
            request = await Ui.ShowAsync<AddItemRequest?>(dialog);
        }
        else
        {
            request = new AddItemRequest
            {
                MenuItemId = item.Id,
                VariantId = variant?.Id,
                Quantity = quantity,
            };
        }

        if (request is null)
        {
            return;
        }

        // Reset only after the dialog confirms, so cancelling the dialog keeps the multiplier. The
        // order is ensured after the dialog, so a cancel creates no order.
        PendingQuantity = 1;
        var order = await EnsureOrderAsync();
        if (order is null)
        {
            return;
        }

        await RunAsync(async () =>
        {
            Order updated = await _orders.AddItemAsync(order.Id, request);
            // The new line is taken to be the unsent line of this menu item with the highest
            // LineNo, and it becomes the selected line.
            var newLine = updated.Items.Where(i => i.MenuItemId == item.Id && !i.IsSent)
                                       .OrderByDescending(i => i.LineNo).FirstOrDefault();
            SetOrder(updated, newLine?.Id);
        });
    }

    [RelayCommand]
    private async Task SetPendingQuantity()
    {
        const int max = 999;
        // Acts as a toggle. A pending multiplier is cleared back to 1, and otherwise the keypad
        // asks for one. Values outside 1 to 999 are ignored.
        if (HasPendingQuantity)
        {
            PendingQuantity = 1;
            return;
        }

        var value = await Ui.ShowAsync<decimal?>(new KeypadDialogVm(L.T("Pos.QuantityNext"), null, max: max));
        if (value is > 0 and <= max)
        {
            PendingQuantity = value.Value;
        }
    }

    /// <summary>
    /// Scans can come in off the UI thread, so they are posted there. The task is discarded.
    /// </summary>
    private void OnScanned(object? sender, string code) => UiThread.Post(() => _ = AddByCodeAsync(code));

    [RelayCommand]
    private async Task SubmitSearch()
    {
        var text = SearchText.Trim();
        if (text.Length == 0)
        {
            return;
        }

        // A known code is added directly. Otherwise, if exactly one tile matches the text, that
        // tile is added. With several matches, the text stays so the user can pick.
        if (await AddByCodeAsync(text))
        {
            SearchText = "";
            return;
        }

        if (Items.Count == 1)
        {
            await AddItem(Items[0]);
            SearchText = "";
        }
    }

    private async Task<bool> AddByCodeAsync(string code)
    {
        var found = await _menu.FindByCodeAsync(code);
        if (found is null)
        {
            return false;
        }

        // Returns true even for out-of-stock items so the caller treats the code as handled and
        // clears the text.
        if (found.Value.Item.IsOutOfStock)
        {
            Ui.Toast(L.F("Err.Menu.OutOfStock", L.Name(found.Value.Item.NameEn, found.Value.Item.NameAr)), ToastKind.Warning);
            return true;
        }

        // Falls back to the item's default variant. Passing any variant makes AddMenuItemAsync
        // skip the modifier dialog, while a null variant may still open it.
        var variant = found.Value.Variant
                      ?? found.Value.Item.Variants.FirstOrDefault(v => v.IsDefault);
        await AddMenuItemAsync(found.Value.Item, variant);
        return true;
    }

    /// <summary>
    /// Passes keystrokes with their timestamps to the scanner service and returns its answer.
    /// </summary>
    public bool ScannerKey(char c, long time) => _scanner.ProcessCharacter(c, time);

    public bool ScannerEnter(long time) => _scanner.ProcessEnter(time);

    [RelayCommand]
    private Task Increase()
    {
        var line = SelectedLine;
        return line is null || line.IsVoided ? Task.CompletedTask : ChangeQuantityAsync(line, line.Line.Quantity + 1);
    }

    [RelayCommand]
    private Task Decrease()
    {
        var line = SelectedLine;
        // At quantity 1 or below, the line is removed through RemoveLine instead, with its reason
        // and approval steps.
        return line is null || line.IsVoided ? Task.CompletedTask :
            line.Line.Quantity > 1 ? ChangeQuantityAsync(line, line.Line.Quantity - 1) : RemoveLine();
    }

    [RelayCommand]
    private async Task SetQuantity()
    {
        const int max = 9999;
        var line = SelectedLine;
        if (line is null || line.IsVoided)
        {
            return;
        }

        // Starts at the current quantity and accepts up to 9999. Zero or a cancel leaves the line
        // alone.
        var value = await Ui.ShowAsync<decimal?>(new KeypadDialogVm(L.T("Pos.Quantity"), line.Line.Quantity, true, max: max));
        if (value is > 0)
        {
            await ChangeQuantityAsync(line, value.Value);
        }
    }

    private async Task ChangeQuantityAsync(OrderLineVm line, decimal quantity)
    {
        // Three paths. A sent line shrinking needs a void reason and approval. A sent line growing
        // gets a new line. Any other change goes through approval with no reason.
        if (Order is null)
        {
            return;
        }

        if (line.IsSent && quantity < line.Line.Quantity)
        {
            // A line already sent can only shrink through a void.
            var reason = await AskReasonAsync("Pos.VoidReason", _settings.Current<PosSettings>().VoidReasons);
            if (reason is null)
            {
                return;
            }

            await RunWithApprovalAsync(async token =>
            {
                SetOrder(await _orders.ChangeQuantityAsync(Order!.Id, line.Id, quantity,
                    new VoidRequest(reason.Code, reason.Text), token));
            }, reason.Text);
            return;
        }

        if (line.IsSent && quantity > line.Line.Quantity)
        {
            // An add-on: the extra quantity goes on as a new line.
            var extra = quantity - line.Line.Quantity;
            await RunAsync(async () =>
            {
                Order updated = await _orders.AddItemAsync(Order!.Id, new AddItemRequest
                {
                    MenuItemId = line.Line.MenuItemId,
                    VariantId = line.Line.VariantId,
                    Quantity = extra,
                    Notes = line.Line.Notes,
                    Modifiers = line.Line.Modifiers
                        .Select(m => new ModifierSelection(m.GroupId, m.OptionId, m.Quantity)).ToList(),
                    OpenPrice = line.Line.UnitPrice,
                });
                SetOrder(updated);
            });
            return;
        }

        await RunWithApprovalAsync(async token =>
        {
            SetOrder(await _orders.ChangeQuantityAsync(Order!.Id, line.Id, quantity, null, token));
        }, null);
    }

    [RelayCommand]
    private async Task RemoveLine()
    {
        if (Order is null || SelectedLine is not { IsVoided: false } line)
        {
            return;
        }

        // Unsent lines get a fixed code with empty text unless settings require a reason. Removal
        // always goes through RunWithApprovalAsync either way.
        var reason = new ReasonResult("removed", "");
        if (line.IsSent || _settings.Current<PosSettings>().AuthorizeRemovingUnsentItems)
        {
            var chosen = await AskReasonAsync("Pos.VoidReason", _settings.Current<PosSettings>().VoidReasons);
            if (chosen is null)
            {
                return;
            }

            reason = chosen;
        }

        await RunWithApprovalAsync(async token =>
        {
            SetOrder(await _orders.RemoveLineAsync(Order!.Id, line.Id,
                new VoidRequest(reason.Code, reason.Text), token));
        }, reason.Text);
    }

    [RelayCommand]
    private async Task EditLine()
    {
        if (Order is null || SelectedLine is not { IsVoided: false } line || _posMenu is null)
        {
            return;
        }

        if (line.IsSent)
        {
            Ui.Toast(L.T("Err.Order.LineSent"), ToastKind.Warning);
            return;
        }

        // The dialog needs the menu item. A line whose item is no longer on the menu cannot be
        // edited.
        var item = _posMenu.Items.FirstOrDefault(i => i.Id == line.Line.MenuItemId);
        if (item is null)
        {
            return;
        }

        var request = await Ui.ShowAsync<AddItemRequest?>(
            new ModifierDialogVm(item, [.. _posMenu.GroupsFor(item)], line.Line));
        if (request is null)
        {
            return;
        }

        await RunAsync(async () =>
        {
            // Modifiers, notes and variant are saved first. Quantity is a separate call made only
            // when it changed, and both run inside one RunAsync.
            Order order = await _orders.UpdateLineAsync(Order!.Id, line.Id, request.Modifiers, request.Notes, request.VariantId);
            if (request.Quantity != line.Line.Quantity)
            {
                order = await _orders.ChangeQuantityAsync(Order.Id, line.Id, request.Quantity);
            }

            SetOrder(order, line.Id);
        });
    }

    [RelayCommand]
    private async Task LineNote()
    {
        if (Order is null || SelectedLine is not { IsVoided: false } line)
        {
            return;
        }

        if (line.IsSent)
        {
            Ui.Toast(L.T("Err.Order.LineSent"), ToastKind.Warning);
            return;
        }

        // Only null means cancel. Any other result, including empty text, is saved as the note.
        var note = await Ui.ShowAsync<string?>(new PromptDialogVm(L.T("Pos.ItemNote"), line.Name, line.Line.Notes, null, false));
        if (note is null)
        {
            return;
        }

        await RunAsync(async () =>
        {
            SetOrder(await _orders.UpdateLineAsync(Order!.Id, line.Id, null, note), line.Id);
        });
    }

    [RelayCommand]
    private async Task LineDiscount()
    {
        if (Order is null || SelectedLine is not { IsVoided: false } line)
        {
            return;
        }

        var result = await Ui.ShowAsync<DiscountResult?>(
            new DiscountDialogVm(line.Name, line.Line.GrossAmount, line.Line.Discount));
        if (result is null)
        {
            return;
        }

        await RunWithApprovalAsync(async token =>
        {
            SetOrder(await _orders.SetLineDiscountAsync(Order!.Id, line.Id, result.Discount, token), line.Id);
        }, result.Discount?.Reason);
    }

    [RelayCommand]
    private async Task OrderDiscount()
    {
        if (Order is null || !HasLines)
        {
            return;
        }

        // The base excludes item discounts already given. For example, active lines of 10 and 20
        // with 5 off the second give 25.
        var lineTotal = Order.ActiveItems.Sum(l => l.GrossAmount - l.ItemDiscountAmount);
        var result = await Ui.ShowAsync<DiscountResult?>(new DiscountDialogVm(L.T("Pos.WholeOrder"), lineTotal, Order.Discount));
        if (result is null)
        {
            return;
        }

        await RunWithApprovalAsync(async token =>
        {
            SetOrder(await _orders.SetOrderDiscountAsync(Order!.Id, result.Discount, token));
        }, result.Discount?.Reason);
    }

    [RelayCommand]
    private async Task PriceOverride()
    {
        if (Order is null || SelectedLine is not { IsVoided: false } line)
        {
            return;
        }

        var price = await Ui.ShowAsync<decimal?>(
            new KeypadDialogVm(L.F("Pos.NewPriceFor", line.Name), line.Line.UnitPrice));
        if (price is null)
        {
            return;
        }

        // A reason is mandatory, and blank text cancels the override.
        var reason = await Ui.ShowAsync<string?>(new PromptDialogVm(L.T("Pos.PriceOverride"), L.T("Common.Reason")));
        if (string.IsNullOrWhiteSpace(reason))
        {
            return;
        }

        await RunWithApprovalAsync(async token =>
        {
            SetOrder(await _orders.OverridePriceAsync(Order!.Id, line.Id, price.Value, reason, token), line.Id);
        }, reason);
    }

    [RelayCommand]
    private async Task ChooseTable()
    {
        var table = await Ui.ShowAsync<Guid?>(new TablePickerDialogVm());
        if (!table.HasValue)
        {
            return;
        }

        // With no order, choosing a table starts a dine-in order on it. Otherwise the current
        // order moves to the table, and an order of another type becomes dine-in there.
        if (Order is null)
        {
            OrderType = OrderType.DineIn;
            await RunAsync(async () =>
                SetOrder(await _orders.CreateAsync(new NewOrderRequest { Type = OrderType.DineIn, TableIds = [table.Value] })));
            return;
        }

        if (Order.Type != OrderType.DineIn)
        {
            await RunAsync(async () => SetOrder(await _orders.SetDetailsAsync(
                (await _orders.TransferTableAsync(Order.Id, table.Value)).Id, new OrderDetails { Type = OrderType.DineIn })));
            return;
        }

        await RunAsync(async () => SetOrder(await _orders.TransferTableAsync(Order.Id, table.Value)));
    }

    [RelayCommand]
    private async Task ChooseCustomer()
    {
        // The order is ensured before the picker opens, so one may be created even if no customer
        // is chosen.
        var order = await EnsureOrderAsync();
        if (order is null)
        {
            return;
        }

        var customer = await Ui.ShowAsync<Customer?>(new CustomerPickerDialogVm());
        if (customer is null)
        {
            return;
        }

        await RunAsync(async () =>
            SetOrder(await _orders.SetDetailsAsync(order.Id,
                new OrderDetails { SetCustomer = true, CustomerId = customer.Id })));
    }

    [RelayCommand]
    private async Task SetGuests()
    {
        // Capped at 500. The keypad value is cast to int, so any fraction is dropped.
        const int max = 500;
        var order = await EnsureOrderAsync();
        if (order is null)
        {
            return;
        }

        var guests = await Ui.ShowAsync<decimal?>(
            new KeypadDialogVm(L.T("Pos.Guests"), order.Guests, false, max));
        if (guests is null)
        {
            return;
        }

        await RunAsync(async () =>
            SetOrder(await _orders.SetDetailsAsync(order.Id, new OrderDetails { Guests = (int)guests.Value })));
    }

    [RelayCommand]
    private async Task OrderNote()
    {
        var order = await EnsureOrderAsync();
        if (order is null)
        {
            return;
        }

        var note = await Ui.ShowAsync<string?>(
            new PromptDialogVm(L.T("Pos.OrderNote"), L.T("Pos.OrderNote"), order.Notes, null, false, multiline: true));
        if (note is null)
        {
            return;
        }

        await RunAsync(async () => SetOrder(await _orders.SetDetailsAsync(order.Id, new OrderDetails { Notes = note })));
    }

    [RelayCommand]
    private async Task SetDeliveryFee()
    {
        // Only delivery orders carry a fee.
        if (Order is not { Type: OrderType.Delivery })
        {
            return;
        }

        var fee = await Ui.ShowAsync<decimal?>(
            new KeypadDialogVm(L.T("Pos.DeliveryFee"), Order.DeliveryFee));
        if (fee is null)
        {
            return;
        }

        await RunAsync(async () =>
            SetOrder(await _orders.SetDetailsAsync(Order!.Id, new OrderDetails { DeliveryFee = fee })));
    }

    [RelayCommand]
    private async Task TogglePriority()
    {
        if (Order is null)
        {
            return;
        }

        // Flips between 0 and 1. Any positive priority goes to 0.
        await RunAsync(async () => SetOrder(
            await _orders.SetDetailsAsync(Order!.Id, new OrderDetails { Priority = Order.Priority > 0 ? 0 : 1 })));
    }

    [RelayCommand]
    private async Task Hold()
    {
        if (Order is null)
        {
            return;
        }

        // On success the screen clears and the held count is refreshed.
        if (await RunAsync(() => _orders.HoldAsync(Order.Id), "Pos.Held"))
        {
            SetOrder(null);
            await RefreshHeldAsync();
        }
    }

    [RelayCommand]
    private async Task Recall()
    {
        var order = await Ui.ShowAsync<Order?>(new RecallDialogVm());
        if (order is null)
        {
            return;
        }

        var current = Order;
        if (current is { Items.Count: 0, IsEditable: true })
        {
            // The empty order being left is discarded before the recalled one replaces it.
            await RunAsync(() => _orders.DiscardEmptyAsync(current.Id));
        }

        await RunAsync(async () =>
        {
            // Held orders go through RecallAsync. Others are fetched again for their latest state.
            SetOrder(order.Status == OrderStatus.Held
                ? await _orders.RecallAsync(order.Id)
                : await _orders.GetAsync(order.Id));
        });
        await RefreshHeldAsync();
    }

    [RelayCommand]
    private async Task SendToKitchen()
    {
        if (Order is null || !HasLines)
        {
            return;
        }

        KitchenResult? result = null;
        if (!await RunAsync(async () => result = await _orders.SendToKitchenAsync(Order.Id)))
        {
            return;
        }

        // The returned order is applied even when nothing new was sent, so sent flags and kitchen
        // state stay current.
        SetOrder(result!.Order);
        if (result.TicketIds.Count == 0)
        {
            Ui.Toast(L.T("Pos.NothingToSend"), ToastKind.Info);
            return;
        }

        Ui.Toast(L.T("Pos.SentToKitchen"), ToastKind.Success);
        await PrintKitchenAsync(result.TicketIds);
    }

    private async Task PrintKitchenAsync(IReadOnlyList<Guid> tickets)
    {
        // Printing follows the setting and needs at least one ticket.
        if (!_settings.Current<PosSettings>().PrintKitchenTicketsOnSend || tickets.Count == 0)
        {
            return;
        }

        try
        {
            var results = await _print.PrintKitchenTicketsAsync(tickets);
            // Skipped results are not failures. Errors become toasts, so a printing problem never
            // undoes the send.
            if (results.Any(r => !r.Success && !r.Skipped))
            {
                Ui.Toast(L.T("Pos.KitchenPrintFailed"), ToastKind.Error);
            }
        }
        catch (Exception ex)
        {
            Ui.Toast(Ui.ErrorText(ex), ToastKind.Error);
        }
    }

    [RelayCommand]
    private async Task Pay()
    {
        if (Order is null || !HasLines)
        {
            return;
        }

        var request = await Ui.ShowAsync<PaymentRequest?>(new PaymentDialogVm(Order));
        if (request is null)
        {
            return;
        }

        CheckoutResult? result = null;
        if (!await RunAsync(async () => result = await _checkout.CompleteAsync(request)))
        {
            return;
        }

        var checkout = result!;
        // The customer display shows the change only after full payment.
        if (checkout.Payment.FullyPaid)
        {
            _customerDisplay.ShowPaid(checkout.Payment.Order, checkout.Payment.Change);
        }
        await Ui.ShowAsync(new PaymentCompleteDialogVm(checkout));

        // A full payment clears the screen. A partial one keeps the updated order on screen with
        // its remaining balance.
        if (checkout.Payment.FullyPaid)
        {
            SetOrder(null);
            await RefreshHeldAsync();
        }
        else
        {
            SetOrder(checkout.Payment.Order);
        }
    }

    [RelayCommand]
    private async Task PrintBill()
    {
        if (Order is null)
        {
            return;
        }

        // The receipt document is built before the preview dialog opens.
        try
        {
            var document = await _print.BuildReceiptPreviewAsync(Order.Id);
            await Ui.ShowAsync(new ReceiptPreviewDialogVm(document, Order.Id));
        }
        catch (Exception ex)
        {
            await Ui.ShowErrorAsync(ex);
        }
    }

    [RelayCommand]
    private async Task CancelOrder()
    {
        if (Order is null)
        {
            return;
        }

        // An order with no items takes the NewOrder path instead.
        if (Order.Items.Count == 0)
        {
            await NewOrder();
            return;
        }

        // The title depends on whether anything was already sent. Both cases need a reason and
        // approval.
        var reason = await AskReasonAsync(
            Order.Items.Any(i => i.IsSent) ? "Pos.VoidOrder" : "Pos.CancelOrder",
            _settings.Current<PosSettings>().VoidReasons);
        if (reason is null)
        {
            return;
        }

        KitchenResult? result = null;
        if (!await RunWithApprovalAsync(async token =>
                result = await _orders.CancelAsync(Order.Id, new VoidRequest(reason.Code, reason.Text), token),
            reason.Text))
        {
            return;
        }

        // Tickets returned by CancelAsync go through the same print step as a send.
        await PrintKitchenAsync(result!.TicketIds);
        Ui.Toast(L.T("Pos.OrderCancelled"), ToastKind.Success);
        SetOrder(null);
    }

    [RelayCommand]
    private async Task OpenDrawer()
    {
        // A drawer is a drawer, cash sale or not — opening it is always a question worth asking about.
        var reason = await Ui.ShowAsync<string?>(new PromptDialogVm(L.T("Pos.OpenDrawer"), L.T("Common.Reason")));
        if (string.IsNullOrWhiteSpace(reason))
        {
            return;
        }

        OutputResult? result = null;
        if (!await RunWithApprovalAsync(async token => result = await _drawer.OpenManualAsync(reason, token), reason))
        {
            return;
        }

        // Simulated drawers get their own message. A failure uses the result's error key when one
        // is given.
        Ui.Toast(result!.Success
            ? L.T(result.Simulated ? "Drawer.OpenedSimulation" : "Drawer.Opened")
            : L.T(result.ErrorKey ?? "Err.Drawer.Failed"),
            result.Success ? ToastKind.Success : ToastKind.Error);
    }

    [RelayCommand]
    private async Task Split()
    {
        if (Order is null || !HasLines)
        {
            return;
        }

        // The dialog returns line ids mapped to the quantities to move. An empty map cancels.
        var selection = await Ui.ShowAsync<Dictionary<Guid, decimal>?>(new SplitDialogVm(Order));
        if (selection is null || selection.Count == 0)
        {
            return;
        }

        await RunAsync(async () =>
        {
            var (kept, moved) = await _orders.SplitAsync(Order!.Id, selection);
            // The new order holding the moved lines becomes the one on screen, and the toast names
            // both order numbers.
            SetOrder(moved);
            Ui.Toast(L.F("Pos.SplitDone", kept.Number, moved.Number), ToastKind.Success);
        });
    }

    [RelayCommand]
    private async Task Merge()
    {
        if (Order is null)
        {
            return;
        }

        var other = await Ui.ShowAsync<Order?>(new RecallDialogVm(Order.Id));
        if (other is null)
        {
            return;
        }

        await RunAsync(async () =>
        {
            // The combined order from MergeAsync replaces the current one.
            SetOrder(await _orders.MergeAsync(Order.Id, other.Id));
        }, "Pos.Merged");
    }

    /// <summary>
    /// Shared by void, cancel and removal. A null result means the user cancelled.
    /// </summary>
    private async Task<ReasonResult?> AskReasonAsync(string titleKey, IEnumerable<LocalText> reasons)
        => await Ui.ShowAsync<ReasonResult?>(
            new PromptDialogVm(L.T(titleKey), L.T("Common.Reason"), reasons: reasons));

    /// <summary>
    /// Runs an operation that may pause for a supervisor's PIN.
    /// </summary>
    private async Task<bool> RunWithApprovalAsync(
        Func<ApprovalToken?, Task> operation, string? reason)
    {
        // While a call is in progress, a second request returns false without running. Errors are
        // shown and also reported as false, so callers skip follow-up steps such as printing.
        // IsBusy is cleared in finally whatever the outcome.
        if (IsBusy)
        {
            return false;
        }

        try
        {
            IsBusy = true;
            return await Ui.WithApprovalAsync(operation, Order?.Number, reason);
        }
        catch (Exception ex)
        {
            await Ui.ShowErrorAsync(ex);
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
