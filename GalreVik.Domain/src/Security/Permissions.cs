/*
 * Declares every permission key as a string constant and pairs each key with an English and an
 * Arabic label in one read-only dictionary. All returns that dictionary's keys, so it is the full
 * list of grantable permissions. SystemRoles builds its role grants from these constants and from
 * All. A key that has a constant but no Catalog entry is therefore left out of All, and out of the
 * Administrator and Manager grants. The keys are compared as exact strings, so each value,
 * including its dotted prefix and any underscore, is part of the contract with stored roles.
 * Groups sorts every catalogued key into one group for the role editor; IsKnown tells a catalogued
 * key from any other string.
 */
namespace GalreVik.Domain.Security;

/// <summary>
/// Stable permission key → the bilingual label shown in the role editor. New
/// features register their keys here so nothing is a hard-coded string in screens.
/// </summary>
public static class Permissions
{
    /// <summary>
    /// Point-of-sale keys. The value, not the constant name, is what a role's Permissions list
    /// holds, so renaming a value leaves existing roles holding a key that no longer matches.
    /// </summary>
    public const string PosView = "pos.view";
    public const string OrderCreate = "order.create";
    public const string OrderEdit = "order.edit";
    public const string OrderHold = "order.hold";
    public const string OrderCancel = "order.cancel";
    /// <summary>
    /// Its value begins with OrderCancel's value, but it is a separate key with its own Catalog
    /// entry. Cashier holds OrderCancel without this one.
    /// </summary>
    public const string OrderCancelApproved = "order.cancel.approved";
    public const string DiscountApply = "discount.apply";
    /// <summary>
    /// No system role lists this key explicitly. Only Administrator and Manager receive it, and
    /// only through All.
    /// </summary>
    public const string DiscountOverride = "discount.override";
    public const string PaymentTake = "payment.take";
    public const string ShiftOpen = "shift.open";
    public const string ShiftClose = "shift.close";
    public const string OrderVoidItem = "order.void_item";
    public const string PriceChange = "price.change";
    public const string PaymentCancel = "payment.cancel";
    public const string RefundExecute = "refund.execute";
    public const string ReturnExecute = "return.execute";
    public const string ReceiptReprint = "receipt.reprint";
    public const string ShiftApproveVariance = "shift.approve_variance";

    /// <summary>
    /// Back-office keys. The purchase-document keys below use the singular "purchase." prefix,
    /// while the view and manage keys use "purchasing.", so lookups must use the constants rather
    /// than retyped strings.
    /// </summary>
    public const string MenuView = "menu.view";
    public const string MenuManage = "menu.manage";
    public const string RecipesManage = "recipes.manage";
    public const string InventoryView = "inventory.view";
    public const string InventoryManage = "inventory.manage";
    public const string StockAdjust = "stock.adjust";
    public const string WasteRecord = "waste.record";
    public const string LocationsManage = "locations.manage";
    public const string PurchasingView = "purchasing.view";
    public const string PurchasingManage = "purchasing.manage";
    public const string SuppliersManage = "suppliers.manage";
    public const string PurchasePay = "purchase.pay";
    public const string PurchaseReturn = "purchase.return";
    public const string PurchaseReceive = "purchase.receive";
    public const string OrdersView = "orders.view";
    public const string OrdersManage = "orders.manage";

    public const string KitchenView = "kitchen.view";
    public const string KitchenManage = "kitchen.manage";
    public const string TablesView = "tables.view";
    public const string TablesManage = "tables.manage";

    public const string CustomersView = "customers.view";
    public const string CustomersManage = "customers.manage";
    public const string DeliveryView = "delivery.view";
    public const string DeliveryManage = "delivery.manage";
    public const string LoyaltyManage = "loyalty.manage";

    public const string ReportsView = "reports.view";
    public const string ReportsFinancial = "reports.financial";
    public const string ReportsExport = "reports.export";
    public const string DashboardView = "dashboard.view";

    public const string ExpensesView = "expenses.view";
    public const string ExpensesManage = "expenses.manage";
    public const string CashView = "cash.view";
    public const string CashInOut = "cash.inout";
    public const string DrawerOpen = "drawer.open";
    public const string EodRun = "eod.run";
    public const string EodReopen = "eod.reopen";

    public const string UsersViewAll = "users.view_all";
    public const string UsersManage = "users.manage";
    public const string RolesManage = "roles.manage";
    public const string AuditView = "audit.view";
    public const string SettingsManage = "settings.manage";
    public const string BackupRestore = "backup.restore";
    public const string BackupRun = "backup.run";
    public const string HardwareManage = "hardware.manage";
    public const string NfcManage = "nfc.manage";

    /// <summary>
    /// Unlike the other keys, this one sits under the "auth." prefix. No explicit role list
    /// includes it, so only Administrator and Manager hold it, through All.
    /// </summary>
    public const string NfcRead = "auth.nfc.read";

    /// <summary>
    /// Maps each key to an (En, Ar) label pair. The initializer sets entries through the indexer,
    /// so a repeated key silently replaces the earlier label instead of throwing. Reading an
    /// unknown key with the indexer throws KeyNotFoundException; TryGetValue avoids that for a role
    /// that holds a key missing from this catalog.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, (string En, string Ar)> Catalog =
        new Dictionary<string, (string, string)>
        {
            // Each entry's key must be one of the constants above, or it will not show up in All
            // under that constant's name.
            [PosView] = ("Use POS", "استخدام نقطة البيع"),
            [OrderCreate] = ("Create orders", "إنشاء طلبات"),
            [OrderEdit] = ("Edit orders", "تعديل الطلبات"),
            [OrderHold] = ("Hold orders", "تعليق الطلبات"),
            [OrderCancel] = ("Cancel orders", "إلغاء الطلبات"),
            [OrderCancelApproved] = ("Approve cancellation", "اعتماد الإلغاء"),
            [DiscountApply] = ("Apply discounts", "تطبيق الخصومات"),
            [DiscountOverride] = ("Override discount %", "تجاوز نسبة الخصم"),
            [PaymentTake] = ("Take payments", "استلام الدفع"),
            [ShiftOpen] = ("Open shift", "فتح الوردية"),
            [ShiftClose] = ("Close shift", "إغلاق الوردية"),
            [OrderVoidItem] = ("Void order items", "إلغاء أصناف الطلب"),
            [PriceChange] = ("Change item prices", "تغيير سعر الصنف"),
            [PaymentCancel] = ("Cancel payments", "إلغاء الدفعات"),
            [RefundExecute] = ("Refund orders", "استرجاع الطلبات"),
            [ReturnExecute] = ("Return refunded items to stock", "إرجاع الأصناف المستردة للمخزون"),
            [ReceiptReprint] = ("Reprint receipts", "إعادة طباعة الإيصالات"),
            [ShiftApproveVariance] = ("Approve shift variance", "اعتماد فرق الوردية"),

            [MenuView] = ("View menu", "عرض القائمة"),
            [MenuManage] = ("Manage menu", "إدارة القائمة"),
            [RecipesManage] = ("Manage recipes", "إدارة الوصفات"),
            [InventoryView] = ("View inventory", "عرض المخزون"),
            [InventoryManage] = ("Manage inventory", "إدارة المخزون"),
            [StockAdjust] = ("Adjust stock", "تسوية المخزون"),
            [WasteRecord] = ("Record waste", "تسجيل الهالك"),
            [LocationsManage] = ("Manage storage locations", "إدارة مواقع التخزين"),
            [PurchasingView] = ("View purchasing", "عرض المشتريات"),
            [PurchasingManage] = ("Manage purchasing", "إدارة المشتريات"),
            [SuppliersManage] = ("Manage suppliers", "إدارة الموردين"),
            [PurchasePay] = ("Pay suppliers", "سداد الموردين"),
            [PurchaseReturn] = ("Return goods to suppliers", "إرجاع مشتريات للمورد"),
            [PurchaseReceive] = ("Receive goods", "استلام البضاعة"),
            [OrdersView] = ("View orders", "عرض الطلبات"),
            [OrdersManage] = ("Manage orders", "إدارة الطلبات"),

            [KitchenView] = ("View kitchen", "عرض المطبخ"),
            [KitchenManage] = ("Manage KDS", "إدارة شاشة المطبخ"),
            [TablesView] = ("View tables", "عرض الطاولات"),
            [TablesManage] = ("Manage tables", "إدارة الطاولات"),

            [CustomersView] = ("View customers", "عرض العملاء"),
            [CustomersManage] = ("Manage customers", "إدارة العملاء"),
            [DeliveryView] = ("View deliveries", "عرض التوصيل"),
            [DeliveryManage] = ("Manage deliveries", "إدارة التوصيل"),
            [LoyaltyManage] = ("Adjust loyalty points", "تعديل نقاط الولاء"),

            [ReportsView] = ("View reports", "عرض التقارير"),
            [ReportsFinancial] = ("View financial reports", "التقارير المالية"),
            [ReportsExport] = ("Export reports", "تصدير التقارير"),
            [DashboardView] = ("View dashboard", "لوحة التحكم"),

            [ExpensesView] = ("View expenses", "عرض المصروفات"),
            [ExpensesManage] = ("Manage expenses", "إدارة المصروفات"),
            [CashView] = ("View cash drawer", "عرض صندوق النقدية"),
            [CashInOut] = ("Cash in / cash out", "إيداع وسحب نقدي"),
            [DrawerOpen] = ("Open cash drawer", "فتح درج النقود"),
            [EodRun] = ("Close the day", "إغلاق اليوم"),
            [EodReopen] = ("Reopen a closed day", "إعادة فتح يوم مغلق"),

            [UsersViewAll] = ("View all staff", "عرض جميع الموظفين"),
            [UsersManage] = ("Manage users", "إدارة المستخدمين"),
            [RolesManage] = ("Manage roles", "إدارة الأدوار"),
            [AuditView] = ("View audit log", "سجل النشاط"),
            [SettingsManage] = ("Manage settings", "إدارة الإعدادات"),
            [BackupRestore] = ("Backup & restore", "نسخ واستعادة"),
            [BackupRun] = ("Run backups", "إنشاء نسخة احتياطية"),
            [HardwareManage] = ("Manage hardware", "إدارة الأجهزة"),
            [NfcManage] = ("Manage NFC cards", "إدارة بطاقات NFC"),

            [NfcRead] = ("Sign in with NFC card", "تسجيل الدخول ببطاقة NFC"),
        };

    /// <summary>
    /// Builds a new list from the dictionary's keys on every read, so each caller gets its own
    /// copy. With the 64 entries in Catalog, this returns 64 keys.
    /// </summary>
    public static IReadOnlyList<string> All => [.. Catalog.Keys];

    /// <summary>True for a key the catalog holds; any other string grants nothing.</summary>
    public static bool IsKnown(string permission) => Catalog.ContainsKey(permission);

    /// <summary>
    /// The catalog's keys by area, in catalog order, for the role editor's grid. The group key is
    /// shown through the "PermGroup." label.
    /// </summary>
    public static IReadOnlyList<PermissionGroup> Groups { get; } =
    [
        new("Pos", [PosView, OrderCreate, OrderEdit, OrderHold, OrderCancel, OrderCancelApproved, DiscountApply,
            DiscountOverride, PaymentTake, ShiftOpen, ShiftClose, OrderVoidItem, PriceChange, PaymentCancel,
            RefundExecute, ReturnExecute, ReceiptReprint, ShiftApproveVariance]),
        new("BackOffice", [MenuView, MenuManage, RecipesManage, InventoryView, InventoryManage, StockAdjust, WasteRecord,
            LocationsManage, PurchasingView, PurchasingManage, SuppliersManage, PurchasePay, PurchaseReturn,
            PurchaseReceive, OrdersView, OrdersManage]),
        new("KitchenTables", [KitchenView, KitchenManage, TablesView, TablesManage]),
        new("Customers", [CustomersView, CustomersManage, DeliveryView, DeliveryManage, LoyaltyManage]),
        new("Reports", [ReportsView, ReportsFinancial, ReportsExport, DashboardView]),
        new("Cash", [ExpensesView, ExpensesManage, CashView, CashInOut, DrawerOpen, EodRun, EodReopen]),
        new("Admin", [UsersViewAll, UsersManage, RolesManage, AuditView, SettingsManage, BackupRestore, BackupRun,
            HardwareManage, NfcManage, NfcRead]),
    ];
}

/// <summary>One group of permission keys in the role editor.</summary>
public sealed record PermissionGroup(string Key, IReadOnlyList<string> Permissions);
