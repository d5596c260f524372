/*
 * Records the closing of a business day: number, date, who closed it and who optionally approved
 * it, reopen details, and a full EndOfDayReport. The report groups order counts, sales components,
 * takings by payment method, cash movements, the cash reconciliation, and counts of shifts and
 * orders still open.
 */
using GalreVik.Domain.Common;

namespace GalreVik.Domain.Cash;

/// <summary>The day's books: how the business traded, where the money went, and what was reconciled.</summary>
public sealed class DayClose : Entity
{
    public string Number { get; set; } = "";
    public DateOnly BusinessDate { get; set; }
    public DateTime ClosedAt { get; set; }
    public Guid ClosedBy { get; set; }
    public string ClosedByName { get; set; } = "";
    public Guid? ApprovedBy { get; set; }
    public string? ApprovedByName { get; set; }
    public string? Notes { get; set; }

    /// <summary>An administrator may reopen a closed day, but the reopening and the prior report are both retained.</summary>
    public DateTime? ReopenedAt { get; set; }
    /// <summary>
    /// These fields stay null until the day is reopened, and ReopenedAt being set is what marks a
    /// reopen.
    /// </summary>
    public Guid? ReopenedBy { get; set; }
    public string? ReopenedByName { get; set; }
    public string? ReopenApprovedByName { get; set; }
    public string? ReopenReason { get; set; }

    /// <summary>
    /// The report is initialised to an empty one, so a new record never has a null Report.
    /// </summary>
    public EndOfDayReport Report { get; set; } = new();
}

/// <summary>
/// All figures are stored numbers; none is derived inside this class.
/// </summary>
public sealed class EndOfDayReport
{
    public DateOnly BusinessDate { get; set; }

    public int OrderCount { get; set; }
    public int GuestCount { get; set; }
    public int CancelledOrders { get; set; }
    public int VoidedOrders { get; set; }
    public int VoidedItems { get; set; }

    public decimal GrossSales { get; set; }
    public decimal Discounts { get; set; }
    public decimal ServiceCharges { get; set; }
    public decimal DeliveryFees { get; set; }
    public decimal Tax { get; set; }
    public decimal Rounding { get; set; }
    public decimal Refunds { get; set; }
    public decimal VoidsValue { get; set; }
    public decimal NetSales { get; set; }
    /// <summary>
    /// This is stored, not computed from NetSales and OrderCount here, so a zero OrderCount cannot
    /// cause a division here.
    /// </summary>
    public decimal AverageOrder { get; set; }

    /// <summary>
    /// Per-method totals keyed by string sit beside the fixed Cash, Knet, Card, Other and Loyalty
    /// fields, and nothing here keeps the two in step.
    /// </summary>
    public Dictionary<string, decimal> SalesByMethod { get; set; } = new();
    public decimal CashSales { get; set; }
    public decimal KnetSales { get; set; }
    public decimal CardSales { get; set; }
    public decimal OtherSales { get; set; }
    public decimal LoyaltySales { get; set; }
    public decimal CashRefunds { get; set; }
    public decimal Expenses { get; set; }
    /// <summary>The part of <see cref="Expenses"/> paid from the drawer.</summary>
    public decimal CashExpenses { get; set; }
    public decimal CashIn { get; set; }
    public decimal CashOut { get; set; }

    public decimal OpeningCash { get; set; }
    public decimal ExpectedCash { get; set; }
    public decimal ActualCash { get; set; }
    /// <summary>
    /// Variance is stored as given, not recomputed from ExpectedCash and ActualCash.
    /// </summary>
    public decimal Variance { get; set; }

    /// <summary>
    /// These are plain counts of shifts and orders that were still open.
    /// </summary>
    public int OpenShifts { get; set; }
    public int OpenOrders { get; set; }
}
