/*
 * Holds the figures one dashboard load shows for a single business date as an init-only object.
 * These cover sales and order totals, table and kitchen load, stock alerts, refunds, voids and
 * discounts, deliveries, cash-drawer state, and breakdowns by hour, item and payment method. The
 * list properties default to empty, so a consumer can iterate them without null checks.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Domain.Cash;
using GalreVik.Domain.Orders;
using Expr = System.Linq.Expressions.Expression;

namespace GalreVik.Application.Reports;


// ── Dashboard ─────────────────────────────────────────────────────────────

/// <summary>One screen load's worth of numbers.</summary>
public sealed class DashboardData
{
    public DateOnly BusinessDate      { get; init; }

    public decimal  Sales             { get; init; }
    public int      Orders            { get; init; }
    /// <summary>
    /// The value is stored as given; nothing here derives it from Sales and Orders.
    /// </summary>
    public decimal  AverageOrder      { get; init; }
    public int      Guests            { get; init; }

    public int      OpenOrders        { get; init; }
    public int      OpenTables        { get; init; }
    public int      TotalTables       { get; init; }
    public int      KitchenActive     { get; init; }
    public int      KitchenLate       { get; init; }

    public int      LowStock          { get; init; }
    public int      OutOfStock        { get; init; }

    public int      Refunds           { get; init; }
    public decimal  RefundAmount      { get; init; }
    public int      Voids             { get; init; }
    public decimal  Discounts         { get; init; }

    public int      PendingDeliveries { get; init; }

    /// <summary>Current drawer, if open.</summary>
    public GalreVik.Domain.Cash.CashShift? CurrentShift { get; init; }
    /// <summary>
    /// Unlike the other money figures this is nullable, so "no value" can be told apart from zero.
    /// </summary>
    public decimal? ExpectedCash      { get; init; }

    /// <summary>Yesterday's sales.</summary>
    public decimal YesterdaySales    { get; init; }

    /// <summary>Shifts open right now.</summary>
    public List<(string OpenedBy, string Register, DateTime Since)> OpenShifts { get; init; } = [];

    /// <summary>
    /// Each entry pairs an hour with the amount taken in that hour, kept as plain tuples for the
    /// view to plot.
    /// </summary>
    public List<(int Hour, decimal Amount)>          Hourly     { get; init; } = [];
    public List<(string Name, string? NameAr, decimal Qty, decimal Amount)> TopItems { get; init; } = [];
    public List<(string Name, string? NameAr, decimal Amount)> ByMethod { get; init; } = [];
}
