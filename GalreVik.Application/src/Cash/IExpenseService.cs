/*
 * Expenses are listed by date range, created with an optional attached file, and cancelled with a
 * reason instead of being deleted. The stored attachment path is relative, and AttachmentPath
 * resolves it to an absolute one.
 */
using GalreVik.Domain.Cash;

namespace GalreVik.Application.Cash;

public interface IExpenseService
{
    Task<List<Expense>> GetAsync(DateOnly from, DateOnly to, CancellationToken ct = default);

    /// <param name="attachmentSource">Local file to copy into expenses\{yyyy}\{MM} (spec §34.A).</param>
    Task<Expense> CreateAsync(Expense expense, string? attachmentSource = null, CancellationToken ct = default);

    Task<Expense> CancelAsync(Guid expenseId, string reason, CancellationToken ct = default);

    /// <summary>Resolves the stored relative path to an absolute one.</summary>
    string? AttachmentPath(Expense expense);
}
