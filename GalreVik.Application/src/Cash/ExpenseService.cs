/*
 * Lists, creates and cancels expenses, and checks a permission through the shared core before
 * each. Creating an expense validates and rounds the amount. It then copies any attachment into
 * the attachments folder under a fresh name, before any transaction starts. Inside one transaction
 * it assigns the next "expense" number, checks that a drawer payment fits the open shift, fills in
 * the employee name, inserts the expense and writes an audit entry. Cancelling marks the expense
 * cancelled in a transaction, and is refused when the expense is already cancelled or its drawer
 * shift is closed.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Application.Audit;
using GalreVik.Application.Common;
using GalreVik.Domain.Cash;
using GalreVik.Domain.Common;
using GalreVik.Domain.Security;

namespace GalreVik.Application.Cash;

public sealed class ExpenseService : IExpenseService
{
    private readonly ServiceCore _core;
    private readonly IAppPaths _paths;

    public ExpenseService(ServiceCore core, IAppPaths paths)
    {
        _core = core;
        _paths = paths;
    }

    /// <summary>
    /// Only these lower-case extensions are accepted, both for uploads and for resolving stored
    /// names; callers lower-case the extension before comparing.
    /// </summary>
    public static readonly string[] AttachmentTypes =
        [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".pdf"];

    private string AttachmentsDirectory =>
        System.IO.Path.Combine(_paths.ImagesDirectory, "Attachments");

    public async Task<List<Expense>> GetAsync(
        DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        // A user holding "expenses.view" skips the demand for "expenses.manage", so either
        // permission lets the query run.
        if (!_core.Auth.Has("expenses.view"))
            _core.Auth.Demand("expenses.manage");
        // Both bounds are inclusive, so passing the same date for from and to lists that single
        // day.
        var list = await _core.Store.QueryAsync<Expense>(
            e => e.Date >= from && e.Date <= to, ct);
        // Newest dates come first, and expenses on the same day are ordered by CreatedAt, newest
        // first.
        return list.OrderByDescending(e => e.Date)
            .ThenByDescending(e => e.CreatedAt).ToList();
    }

    public string? AttachmentPath(Expense expense)
    {
        var file = expense.AttachmentFile;
        if (string.IsNullOrEmpty(file)) return null;
        // GetFileName drops any directory part of the stored value, so the returned path always
        // sits directly in the attachments folder.
        var name = System.IO.Path.GetFileName(file);
        if (!AttachmentTypes.Contains(
                System.IO.Path.GetExtension(name).ToLowerInvariant())) return null;
        return System.IO.Path.Combine(AttachmentsDirectory, name);
    }

    public async Task<Expense> CreateAsync(
        Expense expense, string? attachmentSource = null,
        CancellationToken ct = default)
    {
        _core.Auth.Demand("expenses.manage");
        if (expense.Amount <= 0)
            throw new BusinessException("Err.Value.Positive");
        if (string.IsNullOrWhiteSpace(expense.CategoryCode))
            throw new BusinessException("Err.Required", "Category");
        // Rounding happens before the drawer check and the audit text, so both use the stored
        // amount.
        expense.Amount = _core.Round(expense.Amount);

        if (attachmentSource is not null)
        {
            var info = new System.IO.FileInfo(attachmentSource);
            if (!info.Exists)
                throw new BusinessException("Err.File.NotFound");
            if (!AttachmentTypes.Contains(info.Extension.ToLowerInvariant()))
                throw new BusinessException("Err.Attachment.Type");
            // The limit is 10,485,760 bytes; a file of exactly that size passes.
            if (info.Length > 10 * 1024 * 1024)
                throw new BusinessException("Err.Image.TooLarge");
            Directory.CreateDirectory(AttachmentsDirectory);
            // The "N" format is 32 hex digits with no dashes; with the lower-cased extension it
            // gives each copy a distinct name, and only this bare name is stored.
            var name = $"{Guid.NewGuid():N}{info.Extension.ToLowerInvariant()}";
            System.IO.File.Copy(attachmentSource,
                System.IO.Path.Combine(AttachmentsDirectory, name));
            expense.AttachmentFile = name;
        }

        var saved = await _core.Store.TransactAsync(async tx =>
        {
            // The number is drawn on the same transaction as the insert.
            expense.Number = await _core.Numbers.NextAsync(tx, "expense");

            if (expense.PaidFromDrawer)
            {
                // Only shifts open on this session's terminal qualify, and the first one found is
                // used.
                var openShifts = await tx.QueryAsync<CashShift>(
                    s => s.Status == ShiftStatus.Open
                        && s.TerminalId == _core.Session.TerminalId);
                var shift = openShifts.FirstOrDefault()
                    ?? throw new BusinessException("Err.Shift.NotOpen");
                var summary = await ShiftService.ComputeAsync(tx, shift);
                // For example, with 50.00 expected in the drawer, an expense of 50.00 passes and
                // one of 50.01 is refused.
                if (expense.Amount > summary.ExpectedCash)
                    throw new BusinessException("Err.Cash.Insufficient");
                expense.ShiftId = shift.Id;
            }

            if (expense.EmployeeId is { } empId)
            {
                var emp = await tx.GetAsync<User>(empId);
                // An unknown employee id leaves EmployeeName as the caller set it.
                if (emp is not null) expense.EmployeeName = emp.FullName;
            }

            tx.Insert(expense);
            await _core.Audit.WriteAsync(tx, new AuditEntry("Expense")
            {
                EntityType = "Expense", EntityId = expense.Id,
                EntityRef = expense.Number,
                Description = $"{expense.CategoryCode} {expense.Amount}" +
                              (expense.PaidFromDrawer ? " (from drawer)" : "")
            });
            return expense;
        }, ct);

        // Listeners are notified only after TransactAsync has returned, and only when the drawer
        // was touched.
        if (expense.PaidFromDrawer)
            _core.Events.Publish(new ShiftChanged());
        return saved;
    }

    public async Task<Expense> CancelAsync(
        Guid expenseId, string reason, CancellationToken ct = default)
    {
        _core.Auth.Demand("expenses.manage");
        if (string.IsNullOrWhiteSpace(reason))
            throw new BusinessException("Err.Reason.Required");

        return await _core.Store.TransactAsync(async tx =>
        {
            var expense = await tx.GetRequiredAsync<Expense>(expenseId);
            if (expense.IsCancelled)
                throw new BusinessException("Err.Expense.Cancelled");
            if (expense.PaidFromDrawer
                && expense.ShiftId is { } shiftId)
            {
                // A shift record that no longer exists does not block cancellation.
                var shift = await tx.GetAsync<CashShift>(shiftId);
                if (shift is not null && shift.Status == ShiftStatus.Closed)
                    throw new BusinessException("Err.Expense.ShiftClosed");
            }
            expense.IsCancelled = true;
            // The trimmed reason goes both onto the expense and into the audit entry.
            expense.CancelReason = reason.Trim();
            expense.CancelledBy = _core.User.UserId;
            expense.CancelledAt = tx.Now;
            tx.Update(expense);
            await _core.Audit.WriteAsync(tx, new AuditEntry("ExpenseCancelled")
            {
                EntityType = "Expense", EntityId = expense.Id,
                EntityRef = expense.Number, Reason = reason.Trim()
            });
            return expense;
        }, ct);
    }
}
