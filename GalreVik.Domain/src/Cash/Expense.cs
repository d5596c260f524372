/*
 * Records an expense: category code, amount, date, optional employee, supplier, reference and
 * attachment, whether it was paid from the drawer and in which shift, and cancellation details
 * held on the same record.
 */
using GalreVik.Domain.Common;

namespace GalreVik.Domain.Cash;

public sealed class Expense : Entity
{
    public string Number { get; set; } = "";
    public string CategoryCode { get; set; } = "";
    public decimal Amount { get; set; }
    public DateOnly Date { get; set; }
    public string? Description { get; set; }
    public Guid? EmployeeId { get; set; }
    public string? EmployeeName { get; set; }
    public string? Reference { get; set; }
    public string? AttachmentFile { get; set; }
    public bool PaidFromDrawer { get; set; }
    /// <summary>
    /// Nothing here requires ShiftId when PaidFromDrawer is true, or forbids it when false.
    /// </summary>
    public Guid? ShiftId { get; set; }
    /// <summary>Preferred (reportable) supplier link — supplier selected or created inside the expense dialogue.</summary>
    public Guid? SupplierId { get; set; }
    /// <summary>
    /// Cancelling sets this flag and fills the reason, user and time fields instead of removing the
    /// record.
    /// </summary>
    public bool IsCancelled { get; set; }
    public string? CancelReason { get; set; }
    public Guid? CancelledBy { get; set; }
    public DateTime? CancelledAt { get; set; }
}
