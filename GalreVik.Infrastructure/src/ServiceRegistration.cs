/*
 * The program's core registration: the data root, storage, logging, secrets, the licence gate and
 * every application service, all singletons. The store, the order service and the kitchen service
 * are each one instance under both their own type and their interface. The App registers its
 * portable protector, its licence service and its UI language after this; every service that uses
 * one of those takes it from the container when it is first resolved, so the App's wins.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Application.Audit;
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
using GalreVik.Infrastructure.Backup;
using GalreVik.Infrastructure.Logging;
using GalreVik.Infrastructure.Security;
using GalreVik.Infrastructure.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace GalreVik.Infrastructure;

public static class ServiceRegistration
{
    /// <summary>
    /// Registers no <see cref="IUiLanguage"/>: the App registers its own, and only services the App
    /// resolves (printing, the owner report) take one.
    /// </summary>
    public static IServiceCollection AddAgRestaurantCore(this IServiceCollection services, IAppPaths paths)
    {
        // Platform and storage.
        services.AddSingleton(paths);
        services.AddSingleton<IClock, SystemClock>();
        services.AddSingleton<IAppLogger, FileAppLogger>();
        services.AddSingleton<IEventBus, EventBus>();
        services.AddSingleton<ISessionContext, SessionContext>();
        services.AddSingleton<JsonDataStore>();
        services.AddSingleton<IDataStore>(sp => sp.GetRequiredService<JsonDataStore>());
        services.AddSingleton<IPasswordHasher, Pbkdf2PasswordHasher>();
        services.AddSingleton<ISecretProtector, DefaultSecretProtector>();
        services.AddSingleton<ISecretKeyStore, ProtectedFileKeyStore>();
        services.AddSingleton<ILicenseGate, OpenLicenseGate>();
        services.AddSingleton<IBackupService, ZipBackupService>();

        // Shared application plumbing.
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<INumberingService, NumberingService>();
        services.AddSingleton<ISeedService, SeedService>();
        services.AddSingleton<ServiceCore>();
        services.AddSingleton<ApprovalRegistry>();
        services.AddSingleton<NfcCardHasher>();
        services.AddSingleton<IAuditService, AuditService>();
        services.AddSingleton<IAuthorizationService, AuthorizationService>();
        services.AddSingleton<IAuthenticationService, AuthenticationService>();
        services.AddSingleton<IManagerApprovalService, ManagerApprovalService>();
        services.AddSingleton<INfcCardService, NfcCardService>();
        services.AddSingleton<IUserService, UserService>();
        services.AddSingleton<IAttendanceService, AttendanceService>();

        // Application services.
        services.AddSingleton<KitchenService>();
        services.AddSingleton<IKitchenService>(sp => sp.GetRequiredService<KitchenService>());
        services.AddSingleton<OrderService>();
        services.AddSingleton<IOrderService>(sp => sp.GetRequiredService<OrderService>());
        services.AddSingleton<IStockEngine, StockEngine>();
        services.AddSingleton<IPaymentService, PaymentService>();
        services.AddSingleton<IRefundService, RefundService>();
        services.AddSingleton<ITableService, TableService>();
        services.AddSingleton<IShiftService, ShiftService>();
        services.AddSingleton<IEndOfDayService, EndOfDayService>();
        services.AddSingleton<IExpenseService, ExpenseService>();
        services.AddSingleton<IInventoryService, InventoryService>();
        services.AddSingleton<IRecipeService, RecipeService>();
        services.AddSingleton<IPurchasingService, PurchasingService>();
        services.AddSingleton<IReportService, ReportService>();
        services.AddSingleton<IDashboardService, DashboardService>();
        services.AddSingleton<ISearchService, SearchService>();
        services.AddSingleton<IOwnerReportService, OwnerReportService>();
        services.AddSingleton<IMenuService, MenuService>();
        services.AddSingleton<IQrMenuService, QrMenuService>();
        services.AddSingleton<ICustomerService, CustomerService>();
        services.AddSingleton<IDeliveryService, DeliveryService>();
        services.AddSingleton<IHardwareConfigService, HardwareConfigService>();
        services.AddSingleton<IPrintService, PrintService>();
        services.AddSingleton<IDrawerController, DrawerController>();
        services.AddSingleton<ICheckoutService, CheckoutService>();
        services.AddSingleton<IDemoDataService, DemoDataService>();
        return services;
    }
}
