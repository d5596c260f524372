/*
 * Defines the built-in roles: string keys, plus one fixed list of definitions, each holding
 * bilingual names, a discount ceiling and permission keys. Administrator takes every catalogued
 * permission. Manager takes all of them except backup/restore and role management. Every other
 * role lists its keys explicitly. Definitions is a static auto-property initializer, so the list,
 * including the copies of Permissions.All, is built once when the type is first used and is not
 * rebuilt if the catalog changes later.
 */
namespace GalreVik.Domain.Security;

/// <summary>
/// The roles shipped with the product (Chapter 5.3 of the spec).
/// </summary>
public static class SystemRoles
{
    /// <summary>
    /// Lowercase role keys, passed as each Definition's Key.
    /// </summary>
    public const string Administrator = "administrator";
    public const string Manager = "manager";
    public const string Cashier = "cashier";
    public const string Waiter = "waiter";
    public const string Kitchen = "kitchen";
    public const string Inventory = "inventory";
    public const string Accountant = "accountant";
    public const string Delivery = "delivery";
    public const string Viewer = "viewer";

    /// <summary>
    /// MaxDiscount ranges from 0m, for roles with no discount allowance, up to 100m for
    /// Administrator and Manager. Cashier's value is 5m.
    /// </summary>
    public sealed record Definition(
        string Key,
        string NameEn,
        string NameAr,
        decimal MaxDiscount,
        IReadOnlyList<string> Permissions);

    /// <summary>
    /// Manager's grant is computed with Except and then materialised once with ToList. For example,
    /// the 64 catalogued keys minus BackupRestore, BackupRun and RolesManage leave Manager with 61. Except
    /// also drops duplicates and keeps the source order.
    /// </summary>
    public static IReadOnlyList<Definition> Definitions { get; } =
    [
        new(Administrator, "Administrator", "مدير النظام", 100m, Permissions.All),
        new(Manager, "Manager", "مدير المطعم", 100m,
            Permissions.All.Except([Permissions.BackupRestore, Permissions.BackupRun, Permissions.RolesManage]).ToList()),
        new(Cashier, "Cashier", "كاشير", 5m,
        [
            Permissions.PosView, Permissions.OrderCreate, Permissions.OrderEdit,
            Permissions.OrderHold, Permissions.OrderCancel, Permissions.DiscountApply,
            Permissions.PaymentTake, Permissions.OrdersView, Permissions.TablesView,
            Permissions.KitchenView, Permissions.CustomersView,
            Permissions.CustomersManage, Permissions.DeliveryView, Permissions.ShiftOpen,
            Permissions.ShiftClose,
        ]),
        new(Waiter, "Waiter", "ويتر", 0m,
        [
            Permissions.PosView, Permissions.OrderCreate, Permissions.OrderEdit,
            Permissions.OrderHold, Permissions.TablesView, Permissions.KitchenView,
            Permissions.CustomersView,
        ]),
        new(Kitchen, "Kitchen Staff", "طاقم المطبخ", 0m,
        [
            Permissions.KitchenView, Permissions.KitchenManage,
        ]),
        new(Inventory, "Inventory Staff", "أمين المخزن", 0m,
        [
            Permissions.InventoryView, Permissions.InventoryManage, Permissions.StockAdjust,
            Permissions.WasteRecord, Permissions.PurchasingView, Permissions.PurchaseReceive,
            Permissions.MenuView,
        ]),
        new(Accountant, "Accountant", "محاسب", 0m,
        [
            Permissions.DashboardView, Permissions.ReportsView, Permissions.ReportsFinancial,
            Permissions.ReportsExport, Permissions.ExpensesView, Permissions.ExpensesManage,
            Permissions.PurchasingView, Permissions.PurchasingManage, Permissions.SuppliersManage,
            Permissions.CashView,
            Permissions.OrdersView, Permissions.InventoryView, Permissions.AuditView,
        ]),
        new(Delivery, "Delivery Staff", "مندوب توصيل", 0m,
        [
            Permissions.DeliveryView, Permissions.DeliveryManage,
        ]),
        new(Viewer, "Viewer", "مشاهد", 0m,
        [
            Permissions.DashboardView, Permissions.ReportsView, Permissions.OrdersView,
            Permissions.MenuView, Permissions.InventoryView,
        ]),
    ];
}
