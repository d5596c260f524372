/*
 * Lists every report the Reports screen can run. IReportService decides for each value whether it
 * is financial and whether the current staffer may run it.
 */
namespace GalreVik.Application.Reports;

/// <summary>The reports the Reports screen can run.</summary>
public enum ReportKind
{
    DailySales,
    MonthlySales,
    HourlySales,
    SalesByItem,
    SalesByCategory,
    SalesByEmployee,
    SalesByPaymentMethod,
    SalesByOrderType,
    BestSelling,
    SlowMoving,
    ItemProfitability,
    CurrentStock,
    StockMovement,
    LowStock,
    Waste,
    InventoryValuation,
    Revenue,
    Expenses,
    Refunds,
    Discounts,
    Tax,
    GrossMargin,
    FoodCost,
    EmployeeActivity,
    Voids,
    DrawerOpenings,
    Authorizations,
    Shifts,
    Attendance,
    AttendanceLog,
    TopCustomers,
    DeliveryPerformance,
    SupplierBalances,
}
