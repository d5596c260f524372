/*
 * Hosts the whole window as a state machine of setup, login and main modes, and in main mode swaps
 * pages in and out according to the signed-in user's permissions. Startup runs StartAsync, which
 * shows setup, builds the demo restaurant, or goes straight to login. A successful login is
 * expected to call EnterMainAsync, which builds the sidebar, picks a landing page and navigates
 * there. Every later page change, whether from the sidebar, the search palette or another page
 * through Ui.Navigator, passes through NavigateAsync, which repeats the permission check. A
 * 20-second timer, the licence service, bus events and the language switch keep the header, clock,
 * shift line and licence banner current.
 */
using System.Collections.ObjectModel;

using GalreVik.App.Infrastructure;
using GalreVik.App.ViewModels.Dialogs;
using GalreVik.App.ViewModels.Pages;
using GalreVik.Application.Abstractions;
using GalreVik.Application.Cash;
using GalreVik.Application.Common;
using GalreVik.Application.Reports;
using GalreVik.Application.Security;
using GalreVik.Domain.Settings;
using GalreVik.Infrastructure.Licensing;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Microsoft.Extensions.DependencyInjection;

namespace GalreVik.App.ViewModels;

public sealed partial class ShellVm : ViewModelBase
{
    /// <summary>
    /// Services are resolved from the container at the moment each method needs them, rather than
    /// held from construction.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly ISessionContext _session;
    private readonly IAppPaths _paths;
    /// <summary>
    /// Drives both the clock text and the slow recheck of the licence banner.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _clock;

    /// <summary>
    /// Exposes the shared UI services so the window's bindings can reach them through the shell.
    /// </summary>
    public UiServices UiState => Ui;
    public bool IsDemo => _paths.IsDemo;

    /// <summary>
    /// Shows the name of the language the toggle will switch to, not the one in use.
    /// </summary>
    public string LanguageLabel => L.IsArabic ? "English" : "عربي";

    /// <summary>
    /// Navigation, grouped section by section, holding only the items the
    /// signed-in user may open.
    /// </summary>
    public ObservableCollection<NavGroup> NavGroups { get; } = new();

    // ---- The item catalogue, in one place ----------------------------------
    /// <summary>
    /// Every page the shell can host, with the permissions that unlock it.
    /// </summary>
    public static readonly List<NavItem> AllItems = new()
    {
        new("dashboard", "Nav.Dashboard", "\uE80F", typeof(DashboardVm), "dashboard.view"),
        new("pos", "Nav.Pos", "\uE7BF", typeof(PosVm), "pos.view"),
        new("tables", "Nav.Tables", "\uE80A", typeof(TablesVm), "tables.view"),
        new("kitchen", "Nav.Kitchen", "\uE7F4", typeof(KitchenVm), "kitchen.view"),
        new("orders", "Nav.Orders", "\uE8FD", typeof(OrdersVm), "orders.view"),
        new("delivery", "Nav.Delivery", "\uE804", typeof(DeliveryVm), "delivery.view"),
        new("menu", "Nav.Menu", "\uE8F1", typeof(MenuPageVm), "menu.view", "menu.manage"),
        new("recipes", "Nav.Recipes", "\uE762", typeof(RecipesVm), "recipes.manage"),
        new("inventory", "Nav.Inventory", "\uE7B8", typeof(InventoryPageVm), "inventory.view", "inventory.manage", "stock.adjust", "waste.record"),
        new("purchasing", "Nav.Purchasing", "\uE719", typeof(PurchasingPageVm), "purchasing.view", "purchasing.manage", "purchase.receive"),
        new("suppliers", "Nav.Suppliers", "\uE825", typeof(SuppliersVm), "suppliers.manage", "purchasing.view"),
        new("customers", "Nav.Customers", "\uE716", typeof(CustomersVm), "customers.view", "customers.manage"),
        new("expenses", "Nav.Expenses", "\uE8C7", typeof(ExpensesVm), "expenses.view", "expenses.manage"),
        new("cash", "Nav.Cash", "\uE8EF", typeof(CashVm), "cash.view", "shift.open", "shift.close", "eod.run"),
        new("reports", "Nav.Reports", "\uE9F9", typeof(ReportsVm), "reports.view"),
        new("users", "Nav.Users", "\uE77B", typeof(UsersPageVm), "users.manage", "roles.manage"),
        new("nfc", "Nav.Nfc", "\uE8D7", typeof(NfcVm), "nfc.manage"),
        new("hardware", "Nav.Hardware", "\uE749", typeof(HardwareVm), "hardware.manage"),
        new("audit", "Nav.Audit", "\uE81C", typeof(AuditVm), "audit.view"),
        new("settings", "Nav.Settings", "\uE713", typeof(SettingsVm), "settings.manage"),
        new("backup", "Nav.Backup", "\uE895", typeof(BackupVm), "backup.run", "backup.restore"),
    };

    /// <summary>Sidebar groups, by key into <see cref="AllItems"/>.</summary>
    private static readonly (string Header, string[] Items)[] Groups =
    {
        ("Nav.Group.Operations", new[] { "dashboard", "pos", "tables", "kitchen", "orders", "delivery" }),
        ("Nav.Group.Menu", new[] { "menu", "recipes", "inventory", "purchasing", "suppliers" }),
        ("Nav.Group.Business", new[] { "customers", "expenses", "cash", "reports" }),
        ("Nav.Group.Admin", new[] { "users", "nfc", "hardware", "audit", "settings", "backup" }),
    };

    // ---- Observable state ----------------------------------------------------
    [ObservableProperty] private ShellMode _mode;
    /// <summary>
    /// Holds the setup or login view model while those modes are active and is null in main mode,
    /// where CurrentPage is shown instead.
    /// </summary>
    [ObservableProperty] private ViewModelBase? _modeContent;
    [ObservableProperty] private PageVm? _currentPage;
    /// <summary>
    /// Remembers which catalogue key produced CurrentPage, so a language switch can rebuild the
    /// same page by key.
    /// </summary>
    [ObservableProperty] private string _currentPageKey = "";

    [ObservableProperty] private string _userName = "";
    [ObservableProperty] private string _userRoles = "";
    [ObservableProperty] private string _restaurantName = "";
    [ObservableProperty] private string _terminalName = "";
    [ObservableProperty] private string _clockText = "";
    [ObservableProperty] private string _shiftText = "";
    /// <summary>
    /// Reports only whether a shift exists; ShiftText carries the wording.
    /// </summary>
    [ObservableProperty] private bool _shiftOpen;

    [ObservableProperty] private bool _sidebarCollapsed;

    // ---- Command palette -----------------------------------------------------
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private bool _searchOpen;
    public ObservableCollection<SearchHitVm> SearchResults { get; } = new();
    /// <summary>
    /// Belongs to the newest pending search; each keystroke cancels the previous one and replaces
    /// it.
    /// </summary>
    private CancellationTokenSource? _searchCts;

    // ---- Licence -------------------------------------------------------------
    [ObservableProperty] private string? _licenseBanner;
    [ObservableProperty] private string _licenseBannerKind = "Warn";      // Warn | Bad

    public ShellVm(
        IServiceProvider services,
        ISessionContext session,
        IAppPaths paths,
        IEventBus events)
    {
        _services = services;
        _session = session;
        _paths = paths;

        // Routing other pages' navigation requests through NavigateAsync means they get the same
        // permission check as the sidebar.
        Ui.Navigator = NavigateAsync;

        // The displayed time has minute precision, so a 20-second tick keeps it at most 20 seconds
        // behind the minute change.
        _clock = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        _clock.Tick += (_, _) =>
        {
            ClockText = DateTime.Now.ToString("ddd yyyy-MM-dd  HH:mm", L.Culture);
            RefreshLicense();
        };
        _clock.Start();

        // Any change the licence service sees — a new key activated — refreshes
        // the banner at once; the clock catches the slow drift between checks.
        LicenseService? license = services.GetService<LicenseService>();
        // GetService returns null when no licence service is registered, in which case no change
        // handler is attached.
        if (license != null)
            license.Changed += (_, _) => RefreshLicense();
        RefreshLicense();

        // The first Tick only arrives after 20 seconds, so the clock is filled in once here.
        ClockText = DateTime.Now.ToString("ddd yyyy-MM-dd  HH:mm", L.Culture);

        // Bus events may arrive off the UI thread, so both handlers post their work to it before
        // touching bound properties.
        events.Subscribe<ShiftChanged>(e => UiThread.Post(() => _ = RefreshShiftAsync()));
        events.Subscribe<SettingsChanged>(_ => UiThread.Post(RefreshHeader));

        L.LanguageChanged += (_, _) =>
        {
            // LanguageLabel is computed, so its change has to be announced by hand.
            OnPropertyChanged(nameof(LanguageLabel));
            RefreshHeader();

            // Re-stamp every localized label so the sidebar switches languages
            // along with the rest of the window.
            foreach (NavGroup g in NavGroups)
                g.Relocalize();

            ClockText = DateTime.Now.ToString("ddd yyyy-MM-dd  HH:mm", L.Culture);
            RefreshLicense();
            // The role line is composed from role names in both languages;
            // recompose it so it switches with the rest of the window.
            UserSession? user = _session.Current;
            if (user != null)
            {
                UserName = user.DisplayName(L.IsArabic);
                UserRoles = string.Join(L.IsArabic ? "، " : ", ", L.IsArabic ? user.RoleNamesAr : user.RoleNamesEn);
            }
            // The shift line and the current page only exist in main mode; on the setup and login
            // screens they are left alone.
            if (Mode == ShellMode.Main) _ = RefreshShiftAsync();
            // Re-navigating by key rebuilds the page in the new language and reloads its data, but
            // the parameter it was first opened with is not passed again.
            if (CurrentPage != null && Mode == ShellMode.Main)
                _ = NavigateAsync(CurrentPageKey, null);
        };
    }

    /// <summary>
    /// Recomputes the licence banner from the live state.
    /// </summary>
    private void RefreshLicense()
    {
        // Without a licence service there is no banner at all.
        LicenseService? svc = _services.GetService<LicenseService>();
        if (svc == null) { LicenseBanner = null; return; }

        LicenseState s = svc.State;
        // TrialText is computed from the same licence state, so it is refreshed alongside the
        // banner.
        OnPropertyChanged(nameof(TrialText));

        (string? text, string kind) = s.Status switch
        {
            LicenseStatus.Valid => (null, "Warn"),
            LicenseStatus.Trial => (Edition.Trial ? null : L.F("License.Banner.Trial", s.DaysLeft), "Warn"),
            LicenseStatus.TrialEnded => (L.T("License.Banner.TrialEnded"), "Bad"),
            LicenseStatus.Expiring => (L.F("License.Banner.Expiring", s.DaysLeft), "Warn"),
            LicenseStatus.Grace => (L.F("License.Banner.Grace", s.DaysLeft), "Bad"),
            LicenseStatus.NotStarted => (L.T("License.Status.NotStarted"), "Warn"),
            _ => (L.T("License.Banner.Blocked"), "Bad"),
        };

        // A null text hides the banner. For example, Valid gives no banner, and Expiring with 5
        // days left gives the formatted Expiring text with kind Warn. Ended trials, grace periods
        // and any status not listed here use Bad.
        LicenseBanner = text;
        LicenseBannerKind = kind;
    }

    /// <summary>"Activate" on the banner goes straight to the licence tab of the settings.</summary>
    [RelayCommand]
    private Task OpenLicense() => NavigateAsync("settings", "license");

    /// <summary>Days left of the trial for the badge; null outside a running trial.</summary>
    public string? TrialText
    {
        get
        {
            // Outside the trial edition no badge is shown; the trial banner in RefreshLicense
            // covers that case instead.
            if (!Edition.Trial) return null;
            LicenseState? s = _services.GetService<LicenseService>()?.State;
            return s is { Status: LicenseStatus.Trial } ? L.F("Trial.Badge", s.DaysLeft) : null;
        }
    }

    // ---- Lifecycle -----------------------------------------------------------
    public async Task StartAsync()
    {
        // Loads the restaurant name and terminal before any screen appears, including the setup
        // screen.
        RefreshHeader();

        IAuthenticationService auth = _services.GetRequiredService<IAuthenticationService>();
        bool setupNeeded = await auth.IsSetupRequiredAsync();

        if (setupNeeded)
        {
            // Only the demo-only edition skips the setup screen; every other edition waits for the
            // user to configure the restaurant.
            if (!Edition.DemoOnly)
            {
                ShowSetup();
                return;
            }
            // The demo has nothing to configure; it opens as its own restaurant.
            await CreateDemoRestaurantAsync(auth);
            // Demo creation has just written a restaurant profile, so the header is read again
            // before login.
            RefreshHeader();
        }

        ShowLogin();
    }

    private async Task CreateDemoRestaurantAsync(IAuthenticationService auth)
    {
        (string, string)? custom = Edition.NewDemoNames;
        // Each name falls back to the other one and then to a built-in default. For example,
        // custom names with only an Arabic entry give both fields that Arabic name, and no custom
        // names give both defaults.
        string? nameAr = custom?.Item1, nameEn = custom?.Item2;

        await auth.CompleteSetupAsync(new SetupRequest
        {
            RestaurantNameEn = nameEn ?? nameAr ?? "Golden Grill",
            RestaurantNameAr = nameAr ?? nameEn ?? "المشويات الذهبية",
            AdminFullName = "مدير النظام",
            AdminUsername = "admin",
            Password = "Demo1234x",
            Pin = "1234",
            Language = "ar",
        });

        // Generating the demo data happens with the newly created admin signed in.
        await auth.LoginAsync("admin", "Demo1234x");
        try
        {
            await _services.GetRequiredService<IDemoDataService>().GenerateAsync();
        }
        finally
        {
            // Signing out in finally leaves no session behind even if data generation throws, so
            // the login screen that follows starts clean.
            await auth.LogoutAsync();
        }
    }

    public void ShowSetup()
    {
        ModeContent = _services.GetRequiredService<SetupVm>();
        Mode = ShellMode.Setup;
    }

    public void ShowLogin()
    {
        // Idle-timeout returns here while a page is still live: leave it, or
        // its timers keep ticking behind the lock screen.
        CurrentPage?.OnLeave();
        CurrentPage = null;

        LoginVm login = _services.GetRequiredService<LoginVm>();
        ModeContent = login;
        Mode = ShellMode.Login;
        // The login screen's load is started without waiting for it, so the mode switch shows at
        // once.
        login.LoadAsync();
    }

    public async Task EnterMainAsync()
    {
        UserSession user = _session.Require();

        UserName = user.DisplayName(L.IsArabic);
        UserRoles = string.Join(L.IsArabic ? "، " : ", ", L.IsArabic ? user.RoleNamesAr : user.RoleNamesEn);
        TerminalName = _session.TerminalName;

        // The sidebar is rebuilt from scratch at every login, so one user's items never carry over
        // to the next.
        NavGroups.Clear();
        foreach (var (header, keys) in Groups)
        {
            // Items keep their order within each group. First throws if a group names a key
            // missing from AllItems, so the two lists must stay in step.
            List<NavItem> shown = keys.Select(k => AllItems.First(i => i.Key == k)).Where(i => i.Allowed(user)).ToList();
            // A group where the user may open nothing is left out entirely rather than shown
            // empty.
            if (shown.Count > 0) NavGroups.Add(new NavGroup(header, shown));
        }

        Mode = ShellMode.Main;
        ModeContent = null;

        await RefreshShiftAsync();

        // Land on the first page the cashier may actually see. Check the
        // preferred entry points first, then fall back down the list of
        // what is visible — never navigate to a page the permission denies.
        string? landing = new[] { "pos", "kitchen", "dashboard", "delivery" }
            .FirstOrDefault(k => AllItems.First(i => i.Key == k).Allowed(user))
            ?? NavGroups.SelectMany(g => g.Items).FirstOrDefault()?.Key;

        // Example: a user who may open only orders fails all four preferred keys and lands on
        // orders, the first visible item. A user with no visible item at all gets a notice and
        // stays in main mode with no page.
        if (landing == null)
        {
            await Ui.InfoAsync(L.T("Common.Info"), L.T("Shell.NoAccess"));
            return;
        }

        await NavigateAsync(landing, null);

        // A forced password change is shown after the landing page, over it.
        if (user.MustChangePassword)
            await Ui.ShowAsync(new ChangePasswordDialogVm(forced: true));
    }

    // ---- Navigation ----------------------------------------------------------
    public async Task NavigateAsync(string key, object? parameter)
    {
        NavItem? item = AllItems.FirstOrDefault(i => i.Key == key);
        UserSession? user = _session.Current;
        // Unknown keys, a missing session and denied pages all return silently, leaving the
        // current page in place.
        if (item == null || user == null || !item.Allowed(user)) return;

        // The old page is told to leave before the new one is resolved, so its timers and work
        // stop first.
        CurrentPage?.OnLeave();

        // Pages come from the container; LoadAsync freshens their own data.
        PageVm page = (PageVm)_services.GetRequiredService(item.PageType);

        CurrentPageKey = key;
        // Exactly one catalogue item, the one just chosen, ends up marked selected.
        foreach (NavItem nav in AllItems) nav.IsSelected = nav.Key == key;

        // The page is set before its data loads, so it appears while LoadAsync is still running.
        CurrentPage = page;
        await page.LoadAsync(parameter);
    }

    [RelayCommand]
    private Task Navigate(string key) => NavigateAsync(key, null);

    // ---- Header --------------------------------------------------------------
    private void RefreshHeader()
    {
        // Restaurant names come from the profile in both languages, and L.Name picks the one for
        // the current language.
        RestaurantProfile p = _services.GetRequiredService<ISettingsService>().Current<RestaurantProfile>();
        RestaurantName = L.Name(p.NameEn, p.NameAr);
        TerminalName = _session.TerminalName;

        UserSession? user = _session.Current;
        if (user != null)
        {
            UserName = user.DisplayName(L.IsArabic);
            UserRoles = string.Join(L.IsArabic ? "، " : ", ", L.IsArabic ? user.RoleNamesAr : user.RoleNamesEn);
        }
    }

    public async Task RefreshShiftAsync()
    {
        try
        {
            IShiftService shifts = _services.GetRequiredService<IShiftService>();
            GalreVik.Domain.Cash.CashShift? shift = await shifts.GetCurrentAsync();
            // Any failure while reading the shift blanks the text in the catch below instead of
            // surfacing an error.
            ShiftOpen = shift != null;
            ShiftText = shift == null
                ? L.T("Shell.NoShift")
                : L.F("Shell.ShiftOpen", shift.Number, shift.OpenedByName);
        }
        catch
        {
            ShiftText = "";
        }
    }

    // ---- Commands ------------------------------------------------------------
    [RelayCommand]
    private void ToggleSidebar() => SidebarCollapsed = !SidebarCollapsed;

    [RelayCommand]
    private async Task ToggleLanguage()
    {
        ISettingsService settings = _services.GetRequiredService<ISettingsService>();
        AppearanceSettings appearance = settings.Copy<AppearanceSettings>();
        appearance.Language = L.IsArabic ? "en" : "ar";
        // The language is applied before saving, so a failed save still switches the window and
        // only logs a warning.
        L.Apply(appearance.Language);
        try
        {
            await settings.SaveAsync(appearance);
        }
        catch (Exception ex)
        {
            Ui.Log?.Warn("Language not saved", ex: ex);
        }
    }

    [RelayCommand]
    private async Task Logout()
    {
        IAuthenticationService auth = _services.GetRequiredService<IAuthenticationService>();
        // The session is ended before the login screen, which also makes the current page leave.
        await auth.LogoutAsync();
        ShowLogin();
    }

    [RelayCommand]
    private Task ChangePassword() => Ui.ShowAsync(new ChangePasswordDialogVm(forced: false));

    [RelayCommand]
    private Task ChangePin() => Ui.ShowAsync(new ChangePinDialogVm());

    /// <summary>
    /// Clicking the shift indicator opens the cash page, which NavigateAsync still blocks for users
    /// without access.
    /// </summary>
    [RelayCommand]
    private Task ShiftClick() => NavigateAsync("cash", null);

    // ---- Command palette -----------------------------------------------------
    partial void OnSearchTextChanged(string value)
    {
        // Cancelling the previous token stops an older search still waiting out its delay or its
        // query.
        _searchCts?.Cancel();
        var cts = _searchCts = new CancellationTokenSource();
        _ = SearchAsync(value, cts.Token);
    }

    private async Task SearchAsync(string text, CancellationToken ct)
    {
        try
        {
            // Example: typing three letters quickly cancels the first two searches during this
            // delay, so only the last text is queried.
            await Task.Delay(250, ct);          // debounce the keystrokes
            // Text shorter than 2 characters after trimming never reaches the search service and
            // clears the results.
            List<SearchHit> hits = text.Trim().Length < 2
                ? new List<SearchHit>()
                : await _services.GetRequiredService<ISearchService>().SearchAsync(text, L.IsArabic, ct);

            // A newer keystroke may have arrived while the service was running; its results must
            // not overwrite the newer ones.
            if (ct.IsCancellationRequested) return;

            SearchResults.Clear();
            foreach (SearchHit h in hits) SearchResults.Add(new SearchHitVm(h));
            // With 2 or more characters the list opens even when nothing matched; shorter text
            // with no results closes it.
            SearchOpen = SearchResults.Count > 0 || text.Trim().Length >= 2;
        }
        catch (OperationCanceledException) { /* a newer keystroke won */ }
        catch (Exception ex) { Ui.Log?.Warn("Search failed", ex: ex); }
    }

    /// <summary>
    /// Opens whatever a search result points at. Orders and invoices open a
    /// dialog in place; menu items, stock items, customers, suppliers and
    /// purchases each have a page to go to.
    /// </summary>
    [RelayCommand]
    private async Task OpenHit(SearchHitVm? hit)
    {
        if (hit == null) return;
        SearchOpen = false;
        // Clearing the text triggers OnSearchTextChanged, which starts an empty search that clears
        // the results after the debounce.
        SearchText = "";

        switch (hit.Hit.Kind)
        {
            case SearchKind.Order:
            case SearchKind.Refund:
                // Orders and refunds (by their order) open in a dialog over the current page,
                // without navigating away.
                await Ui.ShowAsync(new Pages.OrderDetailsDialogVm(hit.Hit.Id));
                break;
            case SearchKind.MenuItem:
                await NavigateAsync("menu", hit.Hit.Id);
                break;
            case SearchKind.InventoryItem:
                await NavigateAsync("inventory", hit.Hit.Id);
                break;
            case SearchKind.Customer:
                await NavigateAsync("customers", hit.Hit.Id);
                break;
            case SearchKind.Supplier:
                await NavigateAsync("suppliers", hit.Hit.Id);
                break;
            case SearchKind.PurchaseInvoice:
                await NavigateAsync("purchasing", 2);
                break;
        }
    }
}
