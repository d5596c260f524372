/*
 * The core registration through the container the program builds (TestHost): every service is
 * created, first-run setup's administrator and a user it adds sign in, rows, settings and seeding
 * survive a restart on the same folder, the checked save refuses a VAT of 31, numbers follow their
 * formats inside a transaction and roll back with it, and an ended trial refuses selling.
 */
using GalreVik.App.Infrastructure;
using GalreVik.Application.Abstractions;
using GalreVik.Application.Cash;
using GalreVik.Application.Common;
using GalreVik.Application.Customers;
using GalreVik.Application.Inventory;
using GalreVik.Application.Kitchen;
using GalreVik.Application.Menu;
using GalreVik.Application.Orders;
using GalreVik.Application.Payments;
using GalreVik.Application.Printing;
using GalreVik.Application.Purchasing;
using GalreVik.Application.Reports;
using GalreVik.Application.Security;
using GalreVik.Application.Staff;
using GalreVik.Application.Tables;
using GalreVik.Application.Audit;
using GalreVik.Application.Hardware;
using GalreVik.Domain.Common;
using GalreVik.Domain.Inventory;
using GalreVik.Domain.Menu;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Security;
using GalreVik.Domain.Settings;
using GalreVik.Domain.Tables;
using GalreVik.Infrastructure.Licensing;
using GalreVik.Infrastructure.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace GalreVik.Tests.Infrastructure;

/// <summary>
/// Each test builds its own TestHost on a fresh data root and disposes it with await using, so no
/// rows, settings or sign-in carry from one test to another except where a host restarts onto the
/// same folder.
/// </summary>
public sealed class CoreContainerTests
{
    /// <summary>What App.xaml.cs and the App's view models resolve or take in their constructors.</summary>
    static readonly Type[] ProgramResolves =
    [
        typeof(IAppPaths), typeof(IDataStore), typeof(IAppLogger), typeof(IEventBus), typeof(ISessionContext),
        typeof(ISettingsService), typeof(ISeedService), typeof(IAuthorizationService), typeof(IAuthenticationService),
        typeof(IManagerApprovalService), typeof(INfcCardService), typeof(IUserService), typeof(IAttendanceService),
        typeof(IAuditService), typeof(ITableService), typeof(IShiftService), typeof(IEndOfDayService), typeof(IExpenseService),
        typeof(IKitchenService), typeof(IOrderService), typeof(IPaymentService), typeof(IRefundService), typeof(IInventoryService),
        typeof(IRecipeService), typeof(IPurchasingService), typeof(IReportService), typeof(IDashboardService),
        typeof(ISearchService), typeof(IOwnerReportService), typeof(IMenuService), typeof(IQrMenuService),
        typeof(ICustomerService), typeof(IDeliveryService), typeof(IHardwareConfigService), typeof(IPrintService),
        typeof(IDrawerController), typeof(ICheckoutService), typeof(IDemoDataService), typeof(IBackupService),
        typeof(IReceiptPrinterService), typeof(ICashDrawerService), typeof(INfcReaderService), typeof(IBarcodeScannerService),
        typeof(ILicenseGate), typeof(IUiLanguage),
    ];

    [Fact]
    public async Task Every_registered_service_is_created_and_the_shared_ones_are_one_instance()
    {
        await using var host = await TestHost.StartAsync();
        // The container's registrations and the program's list overlap, so Distinct resolves each
        // service type once. GetRequiredService throws for a type with no registration, so a type
        // in ProgramResolves that the container lacks fails this test instead of the program's
        // start.
        foreach (var type in host.Registrations.Select(r => r.ServiceType).Concat(ProgramResolves).Distinct())
            Assert.NotNull(host.Services.GetRequiredService(type));

        // Assert.Same shows that the concrete class and its interface give one object. A store or
        // service reached by either name therefore shares its state, and two separate
        // registrations would fail these checks.
        Assert.Same(host.Get<JsonDataStore>(), host.Get<IDataStore>());
        Assert.Same(host.Get<OrderService>(), host.Get<IOrderService>());
        Assert.Same(host.Get<KitchenService>(), host.Get<IKitchenService>());
        // The App's licence, registered after the core, is the gate the services hold.
        if (!OperatingSystem.IsWindows()) Assert.Same(host.Get<LicenseService>(), host.Get<ServiceCore>().License);
    }

    [Fact]
    public async Task Setup_administrator_and_an_added_user_sign_in_and_a_trial_within_its_days_sells()
    {
        await using var host = await TestHost.StartAsync();
        // After start the session already holds the setup administrator, and that user has the
        // roles-management permission.
        var admin = host.Get<ISessionContext>().Require();
        Assert.Equal(TestHost.AdminUsername, admin.Username);
        Assert.True(admin.Has(Permissions.RolesManage));

        // Signing in as the added user replaces the current session, and the Same check confirms
        // that the returned session is the one the context now holds.
        await host.AddUserAsync("sara", "Cashier123");
        var cashier = await host.SignInAsync("sara", "Cashier123");
        Assert.Same(cashier, host.Get<ISessionContext>().Current);
        // The added user lacks RolesManage, so the new account did not get the administrator's
        // role.
        Assert.False(cashier.Has(Permissions.RolesManage));

        // Opening a shift is refused under an ended trial, as the last test shows. It succeeding
        // here shows that a fresh trial allows selling; 10 is the opening cash.
        var shift = await host.Get<IShiftService>().OpenAsync(10, null);
        // The shift is opened by the cashier now signed in, not the administrator. The first shift
        // number is the SH- prefix with a six-digit counter starting at 1.
        Assert.Equal((cashier.UserId, "SH-000001"), (shift.OpenedBy, shift.Number));
    }

    [Fact]
    public async Task Rows_settings_and_seed_survive_a_restart_and_the_checked_save_refuses_a_vat_of_31()
    {
        await using var first = await TestHost.StartAsync();
        var settings = first.Get<ISettingsService>();
        // The restaurant name given at TestHost's setup is the profile's current English name.
        Assert.Equal(TestHost.RestaurantName, settings.Current<RestaurantProfile>().NameEn);

        // Adding Garden to the area seeded at setup makes the 2 areas the counts below expect.
        await first.Get<ITableService>().SaveAreaAsync(new TableArea { NameEn = "Garden", NameAr = "الحديقة", DisplayOrder = 2 });
        // Copy gives a separate object to edit, and its changes reach settings only through a
        // save. The rolled-back save below depends on this.
        var tax = settings.Copy<TaxSettings>();
        tax.DefaultRate = 31;
        // The checked save validates before writing. A rate of 31 is refused with code
        // Err.Tax.Rate, and the first argument names the failing property.
        var refused = await Assert.ThrowsAsync<BusinessException>(() => settings.SaveCheckedAsync(tax));
        Assert.Equal(("Err.Tax.Rate", (object)"DefaultRate"), (refused.Code, refused.Args[0]));
        (tax.Enabled, tax.DefaultRate) = (true, 30);
        // A rate of 30 passes the same check, so 30 is accepted where 31 is not.
        await settings.SaveCheckedAsync(tax);
        var pos = settings.Copy<PosSettings>();
        pos.EnabledOrderTypes = [OrderType.Takeaway];
        // VoidReasons already holds "other", so after the restart the codes read other, then late.
        pos.VoidReasons.Add(new("late", "Too late", "متأخر"));
        await settings.SaveAsync(pos);

        // A save inside a transaction that rolls back leaves the copy as it was.
        var profile = settings.Copy<RestaurantProfile>();
        profile.NameEn = "Not saved";
        // The save runs inside the transaction and the throw rolls it back. The current profile
        // must still carry the setup name afterwards, so a transactional settings save shows up
        // only if its transaction commits.
        await Assert.ThrowsAsync<InvalidOperationException>(() => first.Get<IDataStore>().TransactAsync(async tx =>
        {
            await settings.SaveAsync(tx, profile);
            throw new InvalidOperationException();
        }));
        Assert.Equal(TestHost.RestaurantName, settings.Current<RestaurantProfile>().NameEn);

        // Counts reads the four tables in a fixed order so the arrays compare position by
        // position.
        async Task<int[]> Counts(IDataStore s) =>
            [await s.CountAsync<Role>(), await s.CountAsync<UnitOfMeasure>(), await s.CountAsync<TableArea>(), await s.CountAsync<KitchenStation>()];
        var before = await Counts(first.Get<IDataStore>());
        // The expected counts are one row per system role, one per default unit, 2 areas and 4
        // kitchen stations from seeding.
        Assert.Equal([SystemRoles.Definitions.Count, UnitConverter.Defaults().Count, 2, 4], before);

        await using var second = await first.RestartAsync();
        // The same counts after the restart show that the second start's seeding added no
        // duplicates.
        Assert.Equal(before, await Counts(second.Get<IDataStore>()));
        Assert.Contains(await second.Get<ITableService>().GetAreasAsync(), a => a.NameEn == "Garden");
        settings = second.Get<ISettingsService>();
        // The rate compares as 30m because DefaultRate is a decimal.
        Assert.Equal((true, 30m), (settings.Current<TaxSettings>().Enabled, settings.Current<TaxSettings>().DefaultRate));
        Assert.Equal([OrderType.Takeaway], settings.Current<PosSettings>().EnabledOrderTypes);
        Assert.Equal(["other", "late"], settings.Current<PosSettings>().VoidReasons.Select(r => r.Code));
        Assert.Equal(TestHost.RestaurantName, settings.Current<RestaurantProfile>().NameEn);
    }

    [Fact]
    public async Task Numbers_follow_their_format_count_inside_the_transaction_and_roll_back_with_it()
    {
        await using var host = await TestHost.StartAsync();
        var (numbers, store, settings) = (host.Get<INumberingService>(), host.Get<IDataStore>(), host.Get<ISettingsService>());
        var formats = settings.Copy<NumberingSettings>();
        // The Order sequence is given the prefix INV- and 3 digits, so its first value formats as
        // INV-001.
        formats.Formats[Sequences.Order] = new("INV-", 3);
        await settings.SaveCheckedAsync(formats);

        await Assert.ThrowsAsync<InvalidOperationException>(() => store.TransactAsync(async tx =>
        {
            // Within one transaction the counter advances from 001 to 002, because the second call
            // sees the first call's pending value.
            Assert.Equal("INV-001", await numbers.NextAsync(tx, Sequences.Order));
            Assert.Equal("INV-002", await numbers.NextAsync(tx, Sequences.Order));
            throw new InvalidOperationException();
        }));
        // The rollback above undid both numbers, so Order starts again at INV-001. Refund keeps
        // its default format, giving RF-000001. NextValueAsync returns the raw counter for a key
        // with no format, starting at 1.
        var issued = await store.TransactAsync(async tx =>
            (await numbers.NextAsync(tx, Sequences.Order), await numbers.NextAsync(tx, Sequences.Refund), await numbers.NextValueAsync(tx, "queue:20250301")));
        Assert.Equal(("INV-001", "RF-000001", 1L), issued);
        // This transaction commits, so the next Order number is INV-002.
        Assert.Equal("INV-002", await store.TransactAsync(tx => numbers.NextAsync(tx, Sequences.Order)));
        // A key with no configured format formats as the plain number, so 42 becomes "42".
        Assert.Equal("42", numbers.Format("queue:20250301", 42));
    }

    [Fact]
    public async Task An_ended_trial_refuses_selling()
    {
        // The trial's outside slot is this user's registry on Windows (TestHost keeps the open gate there).
        if (OperatingSystem.IsWindows()) return;
        // Built 50 days ago with the trial build's 45-day limit.
        await using var host = await TestHost.StartAsync(buildUtc: DateTime.UtcNow.AddDays(-50), hardLimitDays: 45);
        // 50 days since the build exceeds the 45-day limit, so the trial is ended before any
        // first-use evidence counts.
        Assert.Equal(LicenseStatus.TrialEnded, host.Get<LicenseService>().State.Status);

        var shift = await Assert.ThrowsAsync<BusinessException>(() => host.Get<IShiftService>().OpenAsync(0, null));
        var order = await Assert.ThrowsAsync<BusinessException>(() => host.Get<IOrderService>().CreateAsync(new NewOrderRequest { Type = OrderType.Takeaway }));
        // Opening a shift and creating an order are both refused with the same trial-ended code.
        Assert.Equal(("Err.License.TrialEnded", "Err.License.TrialEnded"), (shift.Code, order.Code));
    }
}
