/*
 * Gathers the fixed action names used for audit records as compile-time string constants. They are
 * grouped by area: sign-in, users and roles, orders, payments and table moves, cash and shifts,
 * time clock, expenses, menu and stock, purchasing, maintenance, and report export. Each value is
 * spelled exactly like its member name, so nameof and the literal agree. Because they are const,
 * the strings are copied into every calling assembly at build time, so a changed value reaches
 * callers only after they are rebuilt.
 */
namespace GalreVik.Domain.Audit;

public static class AuditActions
{
    /// <summary>
    /// Sign-in outcomes. Failures have their own names (LoginFailed, AccountLocked) instead of
    /// sharing Login with a flag.
    /// </summary>
    public const string Login = "Login";
    public const string Logout = "Logout";
    public const string LoginFailed = "LoginFailed";
    public const string AccountLocked = "AccountLocked";
    public const string PasswordChanged = "PasswordChanged";
    public const string FirstRunSetup = "FirstRunSetup";

    public const string UserCreated = "UserCreated";
    public const string UserModified = "UserModified";
    public const string RoleCreated = "RoleCreated";
    public const string RoleModified = "RoleModified";
    public const string PermissionChange = "PermissionChange";
    /// <summary>
    /// Manager approvals come as a success and failure pair, the same way Login and LoginFailed do.
    /// </summary>
    public const string ManagerAuthorization = "ManagerAuthorization";
    public const string ManagerAuthorizationFailed = "ManagerAuthorizationFailed";
    public const string NfcAssigned = "NfcAssigned";
    public const string NfcStatusChanged = "NfcStatusChanged";
    public const string SettingsChange = "SettingsChange";

    /// <summary>
    /// Order actions. Discount and LargeDiscount are separate values, so filtering on one never
    /// matches the other.
    /// </summary>
    public const string OrderCreated = "OrderCreated";
    public const string OrderCancelled = "OrderCancelled";
    public const string OrderVoided = "OrderVoided";
    public const string ItemVoided = "ItemVoided";
    public const string Discount = "Discount";
    public const string LargeDiscount = "LargeDiscount";
    public const string PriceOverride = "PriceOverride";

    public const string Payment = "Payment";
    public const string PaymentCancelled = "PaymentCancelled";
    public const string Refund = "Refund";
    public const string Return = "Return";
    public const string ReceiptReprint = "ReceiptReprint";
    public const string TableTransfer = "TableTransfer";
    public const string TableMerge = "TableMerge";
    public const string OrderSplit = "OrderSplit";

    /// <summary>
    /// CashIn and CashOut match the CashTransactionType member names exactly, but the drawer action
    /// here is ManualDrawerOpen, not DrawerOpen.
    /// </summary>
    public const string ManualDrawerOpen = "ManualDrawerOpen";
    public const string CashIn = "CashIn";
    public const string CashOut = "CashOut";
    public const string ShiftOpened = "ShiftOpened";
    public const string ShiftClosed = "ShiftClosed";
    public const string EndOfDay = "EndOfDay";
    public const string DayReopened = "DayReopened";

    public const string ClockIn = "ClockIn";
    public const string ClockOut = "ClockOut";
    public const string ClockFailed = "ClockFailed";

    public const string Expense = "Expense";
    public const string ExpenseCancelled = "ExpenseCancelled";

    public const string MenuChange = "MenuChange";
    public const string InventoryAdjustment = "InventoryAdjustment";
    public const string InventoryChange = "InventoryChange";
    /// <summary>
    /// Waste is also the name of a StockMovementType member. The matching sequence name is the
    /// lowercase waste.
    /// </summary>
    public const string Waste = "Waste";

    public const string Purchase = "Purchase";
    public const string GoodsReceived = "GoodsReceived";
    public const string PurchaseReturn = "PurchaseReturn";
    public const string SupplierPayment = "SupplierPayment";

    public const string LoyaltyAdjust = "LoyaltyAdjust";
    public const string MasterDataChange = "MasterDataChange";
    public const string BackupCreated = "BackupCreated";
    public const string DatabaseRestore = "DatabaseRestore";
    public const string DemoData = "DemoData";
    public const string HardwareChange = "HardwareChange";
    public const string ReportExport = "ReportExport";
}
