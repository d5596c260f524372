/*
 * Jobs through the services CashVm, CloseShiftDialogVm and the Settings ▸ Owner form
 * call: a shift opened with its float, cash in/out with approval and the drawer, the X and Z shift reports
 * on the Simulation printer, the shift closed on a count with its variance, the business day closed and
 * reopened, and the owner report e-mailed to a loopback SMTP stub and linked for WhatsApp.
 */
using System.Text;
using System.Text.RegularExpressions;
using GalreVik.Application.Cash;
using GalreVik.Application.Common;
using GalreVik.Application.Orders;
using GalreVik.Application.Printing;
using GalreVik.Application.Reports;
using GalreVik.Domain.Cash;
using GalreVik.Domain.Common;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Security;
using GalreVik.Domain.Settings;

namespace GalreVik.Tests.Jobs;

/// <summary>
/// Each test starts its own TestHost and disposes it with await using, so nothing carries over
/// between tests; numbers such as SH-000001 and EOD-000001 are the first ones a fresh host hands
/// out.
/// </summary>
public sealed class CashDayTests
{
    [Fact]
    public async Task Shift_opens_with_its_float_once_per_terminal()
    {
        await using var host = await TestHost.StartAsync();
        var shifts = host.Get<IShiftService>();
        // The negative float is refused before any shift exists, so the open that follows is still
        // the first and gets SH-000001.
        await host.Refused("Err.Value.Negative", () => shifts.OpenAsync(-1, null));

        var shift = await shifts.OpenAsync(20.000m, null);
        // No one is signed in by this test, so the opener's name is that of the user the host
        // starts with.
        Assert.Equal(("SH-000001", "Test Administrator", 20.000m), (shift.Number, shift.OpenedByName, shift.OpeningCash));
        Assert.Equal(shift.Id, (await shifts.GetCurrentAsync())?.Id);
        // Exactly one ShiftOpened entry, which also shows the refused open above wrote no audit
        // entry.
        Assert.Equal(shift.Id, Assert.Single(await host.Audit("ShiftOpened")).EntityId);
        // While a shift is open on this terminal, a second open is refused whatever its amount.
        await host.Refused("Err.Shift.AlreadyOpen", () => shifts.OpenAsync(5, null));
    }

    [Fact]
    public async Task Cashier_takes_cash_out_with_a_managers_approval_and_the_drawer_opens()
    {
        await using var host = await TestHost.StartAsync();
        // The receipt printer, and with it the drawer's driver, is switched to Simulation so the
        // drawer open below succeeds and reports Simulated.
        await host.SimulatePrinterAsync();
        // The manager gets PIN 1357 for the approval; the cashier is the one signed in, so her
        // cash-out needs a manager.
        var boss = await host.AddUserAsync("boss", "Manager123", SystemRoles.Manager, "1357");
        await host.AddUserAsync("sara", "Cashier123");
        await host.SignInAsync("sara", "Cashier123");
        var shifts = host.Get<IShiftService>();
        var shift = await shifts.OpenAsync(20, null);
        // A reason of only a space counts as missing.
        await host.Refused("Err.Reason.Required", () => shifts.CashInOutAsync(CashTransactionType.CashOut, 5, " ", null));
        // 20.001 is 0.001 more than the 20 float in the drawer; this refusal comes instead of an
        // approval request, so the cash check runs before approval is asked.
        await host.Refused("Err.Cash.Insufficient", () => shifts.CashInOutAsync(CashTransactionType.CashOut, 20.001m, "other", null));

        // The same cash-out with a valid reason and no token throws, carrying the permissions the
        // approval dialog must ask for.
        var asked = await Assert.ThrowsAsync<AuthorizationRequiredException>(
            () => shifts.CashInOutAsync(CashTransactionType.CashOut, 5, "other", "Supplies"));
        Assert.Equal([Permissions.CashInOut], asked.Permissions);
        // The identical call is repeated with the token built from the manager's PIN.
        var moved = await shifts.CashInOutAsync(CashTransactionType.CashOut, 5, "other", "Supplies", await host.PinApprovalAsync(asked, boss, "1357"));
        var drawer = await host.Get<IDrawerController>().OpenForTransactionAsync();

        // AuthorizedBy holds the approving manager, not the signed-in cashier.
        Assert.Equal(("Supplies", (Guid?)boss.Id), (moved.Reason, moved.AuthorizedBy));
        Assert.True(drawer is { Success: true, Simulated: true });
        // Only the approved cash-out is recorded; none of the refused attempts left a transaction.
        Assert.Equal(moved.Id, Assert.Single(await shifts.GetTransactionsAsync(shift.Id)).Id);
        // Expected cash is the 20 float minus the 5 taken out, 15.
        Assert.Equal(15m, (await shifts.GetSummaryAsync(shift.Id)).ExpectedCash);
    }

    [Fact]
    public async Task X_report_of_the_open_shift_and_Z_report_of_the_closed_one_print_the_expected_cash()
    {
        await using var host = await TestHost.StartAsync();
        var shifts = host.Get<IShiftService>();
        var print = host.Get<IPrintService>();
        var shift = await shifts.OpenAsync(20, null);
        // A cash sale of 2.600 on top of the 20 float.
        await host.SaleAsync(2.600m);
        // The receipt printer EnsureTerminalAsync creates is a Windows printer with no name yet.
        Assert.Equal("Err.Printer.NotConfigured", (await print.PrintShiftReportAsync(shift.Id)).ErrorKey);

        // Once the printer is Simulation, the result's Detail is a path to a file holding the
        // printed text.
        await host.SimulatePrinterAsync();
        // The shift is still open, so this prints an X report; expected cash is 20 + 2.600 =
        // 22.600.
        var x = await File.ReadAllTextAsync((await print.PrintShiftReportAsync(shift.Id)).Detail!);
        await shifts.CloseAsync(new CloseShiftRequest(22.600m));
        // The same call after the close prints the Z report with the counted cash.
        var z = await File.ReadAllTextAsync((await print.PrintShiftReportAsync(shift.Id)).Detail!);

        Assert.Contains("X REPORT", x);
        // The regex allows any spacing between the label and the amount.
        Assert.Matches(@"Expected cash\s.*22\.600", x);
        Assert.Contains("Z REPORT", z);
        Assert.Matches(@"Counted cash\s.*22\.600", z);
    }

    [Fact]
    public async Task Shift_closes_on_a_denomination_count_with_no_variance()
    {
        await using var host = await TestHost.StartAsync();
        await host.SimulatePrinterAsync();
        var shifts = host.Get<IShiftService>();
        var shift = await shifts.OpenAsync(20, null);
        await host.SaleAsync(2.600m);
        // A negative count is refused and leaves the shift open.
        await host.Refused("Err.Value.Negative", () => shifts.CloseAsync(new CloseShiftRequest(-1)));
        // Expected cash is the 20 float plus the 2.600 cash sale.
        Assert.Equal(22.600m, (await shifts.GetSummaryAsync(shift.Id)).ExpectedCash);

        // Keys are denomination strings with three decimals; 20 + 2 × 1 + 0.5 + 0.1 adds up to the
        // 22.600 counted below.
        var counts = new Dictionary<string, int> { ["20.000"] = 1, ["1.000"] = 2, ["0.500"] = 1, ["0.100"] = 1 };
        var closed = await shifts.CloseAsync(new CloseShiftRequest(22.600m, counts, "all good"));

        // Variance is counted minus expected: 22.600 − 22.600 = 0.
        Assert.Equal((ShiftStatus.Closed, 22.600m, 22.600m, 0m), (closed.Status, closed.ExpectedCash, closed.CountedCash, closed.Variance));
        Assert.Equal((counts, 2.600m), (closed.DenominationCounts, closed.Summary!.CashSales));
        Assert.Single(await host.Audit("ShiftClosed"));
        Assert.True((await host.Get<IPrintService>().PrintShiftReportAsync(closed.Id)).Success);
        // After the close no shift is current, so a second close is refused.
        Assert.Null(await shifts.GetCurrentAsync());
        await host.Refused("Err.Shift.NotOpen", () => shifts.CloseAsync(new CloseShiftRequest(0)));
    }

    [Theory] // Expected 20.000, threshold 1.000 — a variance at the threshold passes, above it asks a manager
    [InlineData("19.000", false)]
    [InlineData("18.999", true)]
    public async Task A_variance_above_the_threshold_needs_a_managers_approval(string counted, bool asks)
    {
        await using var host = await TestHost.StartAsync();
        var settings = host.Get<ISettingsService>();
        // The threshold is set on a copy of the POS settings and saved before the shift opens.
        var pos = settings.Copy<PosSettings>();
        pos.ShiftVarianceThreshold = 1.000m;
        await settings.SaveAsync(pos);
        var boss = await host.AddUserAsync("boss", "Manager123", SystemRoles.Manager, "1357");
        await host.AddUserAsync("sara", "Cashier123");
        await host.SignInAsync("sara", "Cashier123");
        var shifts = host.Get<IShiftService>();
        // No sales, so expected cash is just the 20 float.
        await shifts.OpenAsync(20, null);
        // 19.000 gives a variance of −1.000, exactly the threshold; 18.999 gives −1.001, just over
        // it.
        var request = new CloseShiftRequest(decimal.Parse(counted));

        // Only when over the threshold does the first close throw; the same request is reused
        // afterwards.
        var asked = asks ? await Assert.ThrowsAsync<AuthorizationRequiredException>(() => shifts.CloseAsync(request)) : null;
        // The token is passed only in the asking case; the at-threshold close goes through with
        // null.
        var closed = await shifts.CloseAsync(request, asked is null ? null : await host.PinApprovalAsync(asked, boss, "1357"));

        // A shortage gives a negative variance, for example 18.999 − 20.000 = −1.001.
        Assert.Equal(request.CountedCash - 20.000m, closed.Variance);
        // The approver is recorded only when approval was asked for.
        Assert.Equal(asks ? boss.Id : null, closed.VarianceApprovedBy);
    }

    [Fact]
    public async Task Day_closes_only_without_open_shifts_or_orders_and_reopens()
    {
        await using var host = await TestHost.StartAsync();
        var shifts = host.Get<IShiftService>();
        var orders = host.Get<IOrderService>();
        var eod = host.Get<IEndOfDayService>();
        // The business date of the shift is the day to close.
        var day = (await shifts.OpenAsync(20, null)).BusinessDate;
        await host.SaleAsync(2.600m);
        // An unpaid order with one item of 1.000, and below it an empty order with no items.
        var unpaid = await host.SaleAsync(1.000m, pay: false);
        var empty = await orders.CreateAsync(new NewOrderRequest { Type = OrderType.Takeaway });

        // The day cannot close while the shift is open.
        await host.Refused("Err.Day.OpenShifts", () => eod.CloseDayAsync(day, "night"));
        // The count of 22.000 is 0.600 short of the 22.600 expected.
        await shifts.CloseAsync(new CloseShiftRequest(22.000m));
        // With the shift closed, the unpaid order still blocks the day; the empty order does not,
        // since the close below succeeds after only the unpaid one is cancelled.
        await host.Refused("Err.Day.OpenOrders", () => eod.CloseDayAsync(day, "night"));
        await orders.CancelAsync(unpaid.Id, new VoidRequest("other", "left"));
        // The close itself cancels the empty order, as the check on its status shows.
        var close = await eod.CloseDayAsync(day, "night");

        Assert.Equal(("EOD-000001", day), (close.Number, close.BusinessDate));
        var r = close.Report;
        // Only the paid sale counts; CancelledOrders is 1 even though the empty order also ends
        // cancelled.
        Assert.Equal((1, 2.600m, 2.600m, 1), (r.OrderCount, r.NetSales, r.CashSales, r.CancelledOrders));
        // 20 + 2.600 = 22.600 expected, 22.000 counted, variance 22.000 − 22.600 = −0.600.
        Assert.Equal((22.600m, 22.000m, -0.600m), (r.ExpectedCash, r.ActualCash, r.Variance));
        Assert.Equal(OrderStatus.Cancelled, (await orders.GetAsync(empty.Id)).Status);
        Assert.Equal(close.Id, Assert.Single(await eod.GetClosesAsync()).Id);
        Assert.Single(await host.Audit("EndOfDay"));
        // No shift may be opened on a closed day.
        await host.Refused("Err.Day.Closed", () => shifts.OpenAsync(0, null));
        await host.Refused("Err.Day.AlreadyClosed", () => eod.CloseDayAsync(day, "again"));

        // Reopening needs a reason; a single space is refused.
        await host.Refused("Err.Reason.Required", () => eod.ReopenDayAsync(day, " "));
        var reopened = await eod.ReopenDayAsync(day, "late delivery");
        // Reopening returns the same close record, now carrying the reopen reason.
        Assert.Equal(("late delivery", close.Id), (reopened.ReopenReason, reopened.Id));
        Assert.NotNull(reopened.ReopenedAt);
        // After the reopen a shift opens again, and shift numbering continues from the first
        // shift.
        Assert.Equal("SH-000002", (await shifts.OpenAsync(0, null)).Number);
    }

    [Fact] // The owner report, e-mailed through SMTP (password kept protected) and linked for WhatsApp
    public async Task Owner_report_is_emailed_and_linked_for_WhatsApp()
    {
        await using var host = await TestHost.StartAsync();
        var shifts = host.Get<IShiftService>();
        var day = (await shifts.OpenAsync(20, null)).BusinessDate;
        // Two sales of 1.300 make 2.600 in cash sales.
        await host.SaleAsync(1.300m);
        await host.SaleAsync(1.300m);
        var expenses = host.Get<IExpenseService>();
        // 3.000 not from the drawer and 1.000 paid from the drawer.
        await expenses.CreateAsync(new Expense { CategoryCode = "other", Amount = 3.000m, Date = day, PaidFromDrawer = false });
        await expenses.CreateAsync(new Expense { CategoryCode = "other", Amount = 1.000m, Date = day, PaidFromDrawer = true });
        // Counted 21.600 = 20 + 2.600 − 1.000, so the variance comes out zero.
        await shifts.CloseAsync(new CloseShiftRequest(21.600m));
        var close = await host.Get<IEndOfDayService>().CloseDayAsync(day, "night");
        // Expected cash takes the drawer expense off once; the day's expenses are all of them.
        Assert.Equal((21.600m, 0m, 4.000m, 1.000m), (close.Report.ExpectedCash, close.Report.Variance, close.Report.Expenses, close.Report.CashExpenses));

        var owner = host.Get<IOwnerReportService>();
        // Before any e-mail settings are saved, sending is refused.
        await host.Refused("Err.Owner.EmailNotSet", () => owner.SendEmailAsync(close));
        // The stub listens on a free loopback port, which is written into the SMTP settings.
        using var smtp = new SmtpStub();
        var settings = host.Get<ISettingsService>();
        var o = settings.Copy<OwnerReportSettings>();
        (o.EmailEnabled, o.ToAddresses, o.FromAddress, o.SmtpHost, o.SmtpPort, o.SmtpSsl, o.SmtpUser, o.WhatsAppNumber) =
            (true, "owner@example.com", "pos@example.com", "127.0.0.1", smtp.Port, false, "pos", "+965 5000 1234");
        // The password is stored only in its protected form; the check below finds no plaintext in
        // Settings.json.
        o.SmtpPasswordProtected = owner.ProtectPassword("s3cret!");
        await settings.SaveCheckedAsync(o);
        Assert.DoesNotContain("s3cret!", await File.ReadAllTextAsync(Path.Combine(host.Paths.Root, "Data", "Settings.json")));

        await owner.SendEmailAsync(close);
        var text = await owner.BuildTextAsync(close);

        // The stub decodes the AUTH LOGIN base64 lines, so the plain user and password can be
        // compared.
        Assert.Equal(("pos", "s3cret!"), smtp.Login);
        // Only MAIL and RCPT land in the envelope; EHLO, AUTH, DATA and QUIT have their own
        // branches in the stub.
        Assert.Equal(["MAIL FROM:<pos@example.com>", "RCPT TO:<owner@example.com>"], smtp.Envelope);
        // Decoded turns the base64 body parts back into text before searching.
        var mail = Decoded(Assert.Single(smtp.Messages));
        Assert.Contains(text, mail);
        // The HTML view shows the 1.000 paid from the drawer in its own row.
        Assert.Equal("1.000", Regex.Match(mail, @"Expenses from drawer</td>.*?>([\d.]+) KD").Groups[1].Value);
        Assert.Contains($"({close.Number})", text);
        Assert.Matches(@"Net sales: .*2\.600", text);
        // SaleAsync creates a new Shawarma item for each sale, so the same name is listed twice at
        // ×1.
        Assert.Contains("Best sellers: Shawarma ×1, Shawarma ×1", text);
        // The number loses its plus sign and spaces: "+965 5000 1234" becomes 96550001234.
        Assert.Equal("https://wa.me/96550001234?text=" + Uri.EscapeDataString(text), owner.WhatsAppLink(text));
        Assert.StartsWith("whatsapp://send?phone=96550001234&text=", owner.WhatsAppAppLink(text));
        // The test e-mail goes to the same stub and is the last message it kept.
        await owner.SendTestEmailAsync(); // the form's "send test email"
        Assert.Contains("Daily report e-mail is set up correctly.", Decoded(smtp.Messages[^1]));
    }

    /// <summary>The message with its base64 parts decoded (System.Net.Mail sends UTF-8 views as base64).</summary>
    static string Decoded(string message) =>
        Regex.Replace(message, @"(?<=\r?\n\r?\n)[A-Za-z0-9+/=\r\n]{16,}", m => Encoding.UTF8.GetString(Convert.FromBase64String(m.Value)));
}
