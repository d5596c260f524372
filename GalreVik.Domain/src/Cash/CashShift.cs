/*
 * Models a till session from open to close: who opened it with how much cash, the business date
 * and status, and at close the counted, expected and variance amounts, denomination counts,
 * approver and an optional summary. ShiftSummary breaks cash and sales into components with
 * drawer-open counts, and CashTransaction records each cash movement against a shift through
 * ShiftId.
 */
using GalreVik.Domain.Common;

namespace GalreVik.Domain.Cash;

public sealed class CashShift : Entity
{
    public string Number { get; set; } = "";
    public string TerminalName { get; set; } = "";
    public Guid OpenedBy { get; set; }
    public string OpenedByName { get; set; } = "";
    public DateTime OpenedAt { get; set; }
    public decimal OpeningCash { get; set; }
    public DateOnly BusinessDate { get; set; }
    public ShiftStatus Status { get; set; }
    public DateTime? ClosedAt { get; set; }
    public Guid? ClosedBy { get; set; }
    public string? ClosedByName { get; set; }
    /// <summary>
    /// These stay null until assigned, which tells an uncounted shift apart from one counted at
    /// zero. Variance is stored as given and is not derived from the other two here.
    /// </summary>
    public decimal? CountedCash { get; set; }
    public decimal? ExpectedCash { get; set; }
    public decimal? Variance { get; set; }
    /// <summary>How the till was counted: denomination → pieces counted on the closing screen.</summary>
    public Dictionary<string, int>? DenominationCounts { get; set; }
    /// <summary>Who approved a non-zero close.</summary>
    public Guid? VarianceApprovedBy { get; set; }
    public string? VarianceApprovedByName { get; set; }
    public string? Notes { get; set; }
    public ShiftSummary? Summary { get; set; }
}

/// <summary>
/// Every figure is stored; the class does not check that the components add up to ExpectedCash or
/// TotalSales.
/// </summary>
public sealed class ShiftSummary
{
    public decimal OpeningCash { get; set; }
    public decimal CashSales { get; set; }
    public decimal CashRefunds { get; set; }
    public decimal CashIn { get; set; }
    public decimal CashOut { get; set; }
    public decimal CashExpenses { get; set; }
    public decimal ExpectedCash { get; set; }
    public decimal NonCashSales { get; set; }
    public decimal TotalSales { get; set; }
    public decimal TotalRefunds { get; set; }
    public int OrderCount { get; set; }
    /// <summary>
    /// Totals here are keyed by a method string.
    /// </summary>
    public Dictionary<string, decimal> SalesByMethod { get; set; } = new();
    public int DrawerOpenings { get; set; }
    public int ManualDrawerOpenings { get; set; }
}

/// <summary>
/// Amount is not range-checked here. AuthorizedBy stays null when nobody approved the movement, and
/// ExpenseId can point at an Expense record.
/// </summary>
public sealed class CashTransaction : Entity
{
    public Guid ShiftId { get; set; }
    public CashTransactionType Type { get; set; }
    public decimal Amount { get; set; }
    public string ReasonCode { get; set; } = "";
    public string Reason { get; set; } = "";
    public Guid UserId { get; set; }
    public string UserName { get; set; } = "";
    public Guid? AuthorizedBy { get; set; }
    public string? AuthorizedByName { get; set; }
    public DateOnly BusinessDate { get; set; }
    public Guid? ExpenseId { get; set; }
}
