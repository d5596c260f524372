/*
 * Job: expenses recorded and cancelled through IExpenseService as ExpensesVm calls
 * it — category, copied attachment, payment from the drawer only with enough expected cash.
 */
using GalreVik.Application.Cash;
using GalreVik.Application.Security;
using GalreVik.Domain.Cash;
using GalreVik.Domain.Common;

namespace GalreVik.Tests.Jobs;

public sealed class ExpensesTests
{
    /// <summary>
    /// Builds an unsaved expense dated today under category "other". Only its amount and whether it
    /// is paid from the drawer vary.
    /// </summary>
    static Expense Cleaning(decimal amount, bool fromDrawer) => new()
    {
        CategoryCode = "other", Amount = amount, Date = DateOnly.FromDateTime(DateTime.Today),
        Description = "Cleaning", PaidFromDrawer = fromDrawer,
    };

    [Fact]
    public async Task Expense_from_the_drawer_is_recorded_with_its_attachment_and_cancelled()
    {
        await using var host = await TestHost.StartAsync();
        var svc = host.Get<IExpenseService>();
        var shifts = host.Get<IShiftService>();
        var shift = await host.OpenShiftAsync(1);
        // The shift opened with a float of 1, so a 2 expense paid from the drawer is more than the
        // expected cash.
        Assert.Equal("Err.Cash.Insufficient", (await Assert.ThrowsAsync<BusinessException>(() => svc.CreateAsync(Cleaning(2, true)))).Code);

        // The upper-case extension is still accepted as an attachment type.
        var source = Path.Combine(host.Dir, "bill.PDF");
        await File.WriteAllTextAsync(source, "%PDF");
        var user = (await host.Get<IUserService>().GetActiveUsersAsync()).First();
        var paid = Cleaning(0.4m, true);
        paid.EmployeeId = user.Id;
        // Passing the source path makes the service copy the file. AttachmentPath then returns the
        // stored copy, which reads back the same content.
        var expense = await svc.CreateAsync(paid, source);
        Assert.StartsWith("EXP-", expense.Number);
        Assert.Equal(shift.Id, expense.ShiftId);
        Assert.Equal("%PDF", await File.ReadAllTextAsync(svc.AttachmentPath(expense)!));
        // A float of 1 less the 0.4 paid from the drawer leaves 0.6 expected cash.
        Assert.Equal(0.6m, (await shifts.GetSummaryAsync(shift.Id)).ExpectedCash);

        var today = DateOnly.FromDateTime(DateTime.Today);
        // The listing for the date range fills in the employee's full name from the employee Id.
        Assert.Equal((expense.Id, user.FullName), (await svc.GetAsync(today, today)).Select(e => (e.Id, e.EmployeeName)).Single());
        Assert.True((await svc.CancelAsync(expense.Id, "duplicate")).IsCancelled);
        // Cancelling the expense gives the 0.4 back to expected cash.
        Assert.Equal(1m, (await shifts.GetSummaryAsync(shift.Id)).ExpectedCash);
        // An expense that is already cancelled cannot be cancelled again.
        Assert.Equal("Err.Expense.Cancelled", (await Assert.ThrowsAsync<BusinessException>(() => svc.CancelAsync(expense.Id, "again"))).Code);
    }

    [Theory] // Mistakes: no category, drawer without a shift, a file type not accepted
    [InlineData("", false, null, "Err.Required")]
    [InlineData("other", true, null, "Err.Shift.NotOpen")]
    [InlineData("other", false, ".txt", "Err.Attachment.Type")]
    public async Task Expense_with_a_mistake_is_refused(string category, bool fromDrawer, string? fileType, string code)
    {
        await using var host = await TestHost.StartAsync();
        string? file = null;
        // A file is written only when the case names a file type. Otherwise no attachment is
        // passed.
        if (fileType is not null) await File.WriteAllTextAsync(file = Path.Combine(host.Dir, "note" + fileType), "x");
        var expense = Cleaning(1, fromDrawer);
        expense.CategoryCode = category;
        var e = await Assert.ThrowsAsync<BusinessException>(() => host.Get<IExpenseService>().CreateAsync(expense, file));
        Assert.Equal(code, e.Code);
    }
}
