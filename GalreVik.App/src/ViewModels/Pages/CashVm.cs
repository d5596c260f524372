/*
 * Drives the cash desk page: it loads the current cashier shift with its summary and transactions,
 * recent shifts, and recent day closes, then previews the business day chosen in EodDate. Each
 * command (open or close shift, cash in or out, manual drawer, print, close or reopen day)
 * collects input through dialogs, calls a service, shows a toast and then calls LoadAsync again so
 * every list is rebuilt from the services. The end-of-day preview reads the Closes list to decide
 * the day's status, so it depends on LoadAsync having filled Closes first. Closing a day ends by
 * sending the owner report by e-mail and/or a WhatsApp link.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using GalreVik.Application.Cash;
using GalreVik.Application.Common;
using GalreVik.Application.Printing;
using GalreVik.Domain.Cash;
using GalreVik.App.ViewModels.Dialogs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalreVik.App.Infrastructure;
using GalreVik.Application.Reports;
using GalreVik.Application.Security;
using GalreVik.Domain.Common;
using GalreVik.Domain.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace GalreVik.App.ViewModels.Pages;

public sealed partial class CashVm : PageVm
{
    private readonly IShiftService _shifts;
    private readonly IEndOfDayService _eod;
    private readonly IPrintService _print;
    private readonly IDrawerController _drawer;
    private readonly IAuthorizationService _authz;
    private readonly ISettingsService _settings;

    [ObservableProperty] private CashShift? _shift;
    /// <summary>
    /// Starts on the business day rather than the machine's calendar date; each change reruns the
    /// preview through OnEodDateChanged.
    /// </summary>
    [ObservableProperty] private DateTime _eodDate = UiServices.Instance.BusinessToday;
    [ObservableProperty] private string? _eodStatus;
    [ObservableProperty] private bool _eodClosed;

    public CashVm(IShiftService shifts, IEndOfDayService eod, IPrintService print, IDrawerController drawer, IAuthorizationService authz, ISettingsService settings)
    {
        _shifts = shifts; _eod = eod; _print = print; _drawer = drawer; _authz = authz; _settings = settings;
        ShiftLines = [];
        Transactions = [];
        EodLines = [];
        History = [];
        Closes = [];
    }

    public override string TitleKey => "Nav.Cash";
    /// <summary>
    /// Read again on every access, so it follows BusinessToday instead of keeping the value from
    /// construction.
    /// </summary>
    public DateTime MaxEodDate => UiServices.Instance.BusinessToday;
    public ObservableCollection<SummaryLineVm> ShiftLines { get; }
    public ObservableCollection<CashTransaction> Transactions { get; }
    public ObservableCollection<SummaryLineVm> EodLines { get; }
    public ObservableCollection<CashShift> History { get; }
    public ObservableCollection<DayClose> Closes { get; }

    public bool HasShift => Shift is not null;
    public bool CanOpen => _authz.Has("shift.open");
    public bool CanClose => _authz.Has("shift.close");
    public bool CanCashInOut => true;
    public bool CanEod => _authz.Has("eod.run");
    public bool CanSeeHistory => _authz.Has("cash.view");
    public string ShiftTitle => Shift is null ? L.T("Shell.NoShift") : L.F("Cash.ShiftTitle", Shift.Number, Shift.OpenedByName, Fmt.DateTime(Shift.OpenedAt));

    /// <summary>
    /// HasShift and ShiftTitle are computed from Shift and raise no notifications of their own, so
    /// this generated hook re-announces them; without it, bindings to them would keep showing the
    /// previous shift.
    /// </summary>
    partial void OnShiftChanged(CashShift? value)
    {
        OnPropertyChanged(nameof(HasShift));
        OnPropertyChanged(nameof(ShiftTitle));
    }

    public override async Task LoadAsync(object? parameter = null)
    {
        await RunAsync(async () =>
        {
            // Shift lines and transactions are cleared even when no shift is open, so the previous
            // shift's figures never stay on screen.
            Shift = await _shifts.GetCurrentAsync();
            ShiftLines.Clear();
            Transactions.Clear();
            if (Shift is not null)
            {
                var summary = await _shifts.GetSummaryAsync(Shift.Id);
                FillShift(summary);
                // Transactions are listed newest first by CreatedAt.
                foreach (var t in (await _shifts.GetTransactionsAsync(Shift.Id)).OrderByDescending(t => t.CreatedAt)) Transactions.Add(t);
            }

            if (CanSeeHistory || CanEod)
            {
                History.Clear();
                // The window runs from 30 days before to one day after the machine's current date,
                // not BusinessToday.
                foreach (var s in await _shifts.GetShiftsAsync(DateOnly.FromDateTime(DateTime.Today.AddDays(-30)), DateOnly.FromDateTime(DateTime.Today.AddDays(1)))) History.Add(s);
                Closes.Clear();
                // Only the first 30 closes returned are kept; the preview status and
                // SendOwnerReport both look up closes only in this list.
                foreach (var c in (await _eod.GetClosesAsync()).Take(30)) Closes.Add(c);
                // Runs after Closes is refilled because the preview reads Closes to decide whether
                // the chosen day is closed or was reopened.
                await PreviewEodAsync();
            }
        });
    }

    private void FillShift(ShiftSummary s)
    {
        // Maps payment method codes to localized names; ToDictionary throws if two methods share a
        // code.
        var methods = _settings.Current<PaymentMethodsSettings>().Methods.ToDictionary(m => m.Code, m => L.Name(m.NameEn, m.NameAr));

        ShiftLines.Add(new SummaryLineVm(L.T("Cash.Opening"), Fmt.Money(s.OpeningCash)));
        ShiftLines.Add(new SummaryLineVm(L.T("Cash.CashSales"), "+" + Fmt.Money(s.CashSales)));
        ShiftLines.Add(new SummaryLineVm(L.T("Cash.CashRefunds"), "-" + Fmt.Money(s.CashRefunds)));
        ShiftLines.Add(new SummaryLineVm(L.T("Cash.CashIn"), "+" + Fmt.Money(s.CashIn)));
        ShiftLines.Add(new SummaryLineVm(L.T("Cash.CashOut"), "-" + Fmt.Money(s.CashOut)));
        ShiftLines.Add(new SummaryLineVm(L.T("Cash.Expenses"), "-" + Fmt.Money(s.CashExpenses)));
        // Expected cash is the only row shown with a currency symbol and the accent style.
        ShiftLines.Add(new SummaryLineVm(L.T("Cash.Expected"), Fmt.MoneySymbol(s.ExpectedCash), Strong: true, Kind: "Accent"));
        foreach (var (code, amount) in s.SalesByMethod)
            ShiftLines.Add(new SummaryLineVm(methods.GetValueOrDefault(code, code), Fmt.Money(amount), Kind: "Muted"));
        ShiftLines.Add(new SummaryLineVm(L.T("Cash.TotalSales"), Fmt.Money(s.TotalSales), Strong: true));
        ShiftLines.Add(new SummaryLineVm(L.T("Cash.Orders"), s.OrderCount.ToString()));
        ShiftLines.Add(new SummaryLineVm(L.T("Cash.DrawerOpenings"), $"{s.DrawerOpenings} ({L.T("Cash.Manual")}: {s.ManualDrawerOpenings})"));
    }

    // ---------------- موجود/صندوق ----------------

    [RelayCommand]
    private async Task OpenShift()
    {
        // The opening amount only has to be non-null, so zero reaches OpenAsync unchanged.
        var amount = await Ui.ShowAsync<decimal?>(new KeypadDialogVm(L.T("Cash.OpeningCash"), null, allowDecimal: true));
        if (amount is null) return;
        // The page reloads only when RunAsync reports true.
        if (await RunAsync(() => _shifts.OpenAsync(amount.Value, null), "Cash.ShiftOpened"))
            await LoadAsync();
    }

    [RelayCommand]
    private async Task CashIn() => await CashMoveAsync(CashTransactionType.CashIn);

    [RelayCommand]
    private async Task CashOut() => await CashMoveAsync(CashTransactionType.CashOut);

    private async Task CashMoveAsync(CashTransactionType type)
    {
        var amount = await Ui.ShowAsync<decimal?>(new KeypadDialogVm(L.T(type == CashTransactionType.CashIn ? "Cash.CashIn" : "Cash.CashOut"), null, allowDecimal: true));
        // Cancel, zero and negative amounts all stop here before any reason is asked for.
        if (amount is null or <= 0) return;
        var reason = await Ui.ShowAsync<ReasonResult?>(new PromptDialogVm(L.T("Common.Reason"), L.T("Common.Reason"), reasons: _settings.Current<PosSettings>().CashReasons));
        if (reason is null) return;
        try
        {
            var (done, result) = await Ui.WithApprovalAsync(token => _shifts.CashInOutAsync(type, amount.Value, reason.Code, reason.Text, token), Shift?.Number, reason.Text);
            if (!done) return;
            // The drawer is opened only after the movement was recorded and approved.
            var drawer = await _drawer.OpenForTransactionAsync();
            Ui.Toast(L.T("Cash.Recorded"), ToastKind.Success);
            // A skipped drawer is not an error, and a failed drawer does not undo the recorded
            // movement: the success toast has already been shown.
            if (!drawer.Success && !drawer.Skipped) Ui.Toast(L.T(drawer.ErrorKey ?? "Err.Drawer.Failed"), ToastKind.Error);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            await Ui.ShowErrorAsync(ex);
        }
    }

    [RelayCommand]
    private async Task OpenDrawer()
    {
        var reason = await Ui.ShowAsync<string?>(new PromptDialogVm(L.T("Pos.OpenDrawer"), L.T("Common.Reason")));
        // A blank or whitespace reason counts as cancel.
        if (string.IsNullOrWhiteSpace(reason)) return;
        try
        {
            var (done, result) = await Ui.WithApprovalAsync(token => _drawer.OpenManualAsync(reason, token), Shift?.Number, reason);
            // Nothing is shown when approval was not completed or no result came back.
            if (!done || result is null) return;
            Ui.Toast(result.Success ? L.T(result.Simulated ? "Drawer.OpenedSimulation" : "Drawer.Opened") : L.T(result.ErrorKey ?? "Err.Drawer.Failed"),
                result.Success ? ToastKind.Success : ToastKind.Error);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            await Ui.ShowErrorAsync(ex);
        }
    }

    [RelayCommand]
    private async Task PrintX()
    {
        // PrintX prints only the open shift; PrintShift below prints any shift passed to it.
        if (Shift is null) return;
        var result = await _print.PrintShiftReportAsync(Shift.Id);
        Ui.Toast(result.Success ? L.T("Cash.ReportPrinted") : L.T(result.ErrorKey ?? "Err.Printer.Failed"), result.Success ? ToastKind.Success : ToastKind.Error);
    }

    [RelayCommand]
    private async Task CloseShift()
    {
        if (Shift is null) return;
        // The summary is fetched fresh so the dialog receives the current expected cash.
        var summary = await _shifts.GetSummaryAsync(Shift.Id);
        // The second argument is true when the user holds either shift.approve_variance or
        // cash.view.
        var request = await Ui.ShowAsync<CloseShiftRequest?>(new CloseShiftDialogVm(summary.ExpectedCash, _authz.Has("shift.approve_variance") || _authz.Has("cash.view")));
        if (request is null) return;
        try
        {
            var (done, shift) = await Ui.WithApprovalAsync(token => _shifts.CloseAsync(request, token), Shift.Number, L.T("Cash.VarianceReason"));
            if (!done || shift is null) return;
            // A null variance is shown as zero.
            Ui.Toast(L.F("Cash.ShiftClosed", shift.Number, Fmt.Money(shift.Variance ?? 0)), ToastKind.Success);
            // The closed shift's report is printed automatically; a skipped print raises no error
            // toast.
            var printed = await _print.PrintShiftReportAsync(shift.Id);
            if (!printed.Success && !printed.Skipped) Ui.Toast(L.T(printed.ErrorKey ?? "Err.Printer.Failed"), ToastKind.Error);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            await Ui.ShowErrorAsync(ex);
        }
    }

    // ---------------- اليوم التجاري ----------------

    partial void OnEodDateChanged(DateTime value) => _ = PreviewEodAsync();

    /// <summary>
    /// EodLines is cleared before the try, so on a service error the list stays empty and EodStatus
    /// holds the error text.
    /// </summary>
    private async Task PreviewEodAsync()
    {
        EodLines.Clear();
        try
        {
            var date = DateOnly.FromDateTime(EodDate);
            var report = await _eod.PreviewAsync(date);
            // The active close is one for this date not yet reopened, while reopened picks the
            // latest reopened close by ReopenedAt.
            var existing = Closes.FirstOrDefault(c => c.BusinessDate == date && c.ReopenedAt is null);
            var reopened = Closes.Where(c => c.BusinessDate == date && c.ReopenedAt is not null).MaxBy(c => c.ReopenedAt);
            EodClosed = existing is not null;
            // Precedence is active close, then open shifts, then open orders, then ready; for
            // example, no active close, zero open shifts and two open orders gives the open-orders
            // message.
            EodStatus = existing is not null
                ? L.F("Eod.ClosedBy", existing.ClosedByName, Fmt.DateTime(existing.ClosedAt))
                : report.OpenShifts > 0 ? L.F("Err.Day.OpenShifts", report.OpenShifts)
                : report.OpenOrders > 0 ? L.F("Err.Day.OpenOrders", report.OpenOrders)
                : L.T("Eod.Ready");
            // شرح تاريخ الفتح بعد الإغلاق
            if (existing is null && reopened is not null)
                EodStatus += Environment.NewLine + L.F("Eod.ReopenedBy", reopened.ReopenedByName, Fmt.DateTime(reopened.ReopenedAt!.Value), reopened.ReopenReason);

            EodLines.Add(new SummaryLineVm(L.T("Eod.Orders"), $"{report.OrderCount} ({L.T("Eod.Guests")}: {report.GuestCount})"));
            AddEodLine("Eod.GrossSales", report.GrossSales);
            // Discounts and refunds are negated so they show as deductions.
            AddEodLine("Eod.Discounts", -report.Discounts);
            AddEodLine("Eod.ServiceCharges", report.ServiceCharges);
            AddEodLine("Eod.DeliveryFees", report.DeliveryFees);
            AddEodLine("Eod.Tax", report.Tax);
            AddEodLine("Eod.Refunds", -report.Refunds);
            AddEodLine("Eod.NetSales", report.NetSales, strong: true, kind: "Accent");
            EodLines.Add(new SummaryLineVm(L.T("Eod.Voids"), $"{report.VoidedItems} / {Fmt.Money(report.VoidsValue)} · {L.T("Eod.VoidedOrders")}: {report.VoidedOrders}"));
            AddEodLine("Eod.Cash", report.CashSales);
            AddEodLine("Eod.Knet", report.KnetSales);
            AddEodLine("Eod.Card", report.CardSales);
            // Other and loyalty sales share one row.
            AddEodLine("Eod.Other", report.OtherSales + report.LoyaltySales);
            AddEodLine("Eod.Expenses", report.Expenses);
            AddEodLine("Eod.ExpectedCash", report.ExpectedCash, strong: true);
            AddEodLine("Eod.ActualCash", report.ActualCash, strong: true);
            // Only an exact zero variance is styled Ok; any other amount, positive or negative, is
            // Bad.
            AddEodLine("Eod.Variance", report.Variance, strong: true, kind: report.Variance == 0 ? "Ok" : "Bad");
        }
        catch (Exception ex)
        {
            EodStatus = Ui.ErrorText(ex);
        }
    }

    // ---------------- تقرير المالك ----------------

    public bool CanSendOwnerReport { get { var s = _settings.Current<OwnerReportSettings>(); return s.EmailEnabled || !string.IsNullOrWhiteSpace(s.WhatsAppNumber); } }

    [RelayCommand]
    private async Task SendOwnerReport()
    {
        var date = DateOnly.FromDateTime(EodDate);
        // Only an active close found in the loaded Closes list is sent; otherwise the command does
        // nothing.
        var close = Closes.FirstOrDefault(c => c.BusinessDate == date && c.ReopenedAt is null);
        if (close is not null) await SendOwnerReportAsync(close, automatic: false);
    }

    private async Task SendOwnerReportAsync(DayClose close, bool automatic)
    {
        // The owner report service is resolved at call time with GetRequiredService, which throws
        // if no implementation is registered.
        var owner = Ui.Services.GetRequiredService<IOwnerReportService>();
        if (_settings.Current<OwnerReportSettings>().EmailEnabled)
        {
            try
            {
                await owner.SendEmailAsync(close);
                Ui.Toast(L.T("Owner.EmailSent"), ToastKind.Success);
            }
            catch (Exception ex)
            {
                // An e-mail failure is only a warning and does not stop the WhatsApp path below.
                Ui.Toast(Ui.ErrorText(ex), ToastKind.Warning);
            }
        }

        var text = await owner.BuildTextAsync(close);
        var link = owner.WhatsAppLink(text);
        // A null link means there is nothing to send over WhatsApp, so the method ends here.
        if (link is null) return;
        // Automatic sends after CloseDay ask for confirmation first; the manual command goes ahead
        // without asking.
        if (automatic && !await Ui.ConfirmAsync(L.T("Owner.Title"), L.T("Owner.SendWhatsApp"))) return;

        // The desktop app link is tried only when its protocol is registered; if it is not or
        // fails to start, the web link is used, and a warning appears only if that fails too.
        if (WhatsAppDesktopInstalled() && TryOpen(owner.WhatsAppAppLink(text))) return;
        if (!TryOpen(link)) Ui.Toast(L.T("Owner.WhatsAppFailed"), ToastKind.Warning);
    }

    /// <summary>
    /// whatsapp:// لا يُعرَّف إلا بتطبيق سطح المكتب؛ فغياب الإدخال يعني وجود wa.me فقط
    /// فنذهب إليه مباشرة بدلاً من فتح تطبيق ثم الرجوع عنه إلى المتصفح.
    /// </summary>
    private static bool WhatsAppDesktopInstalled()
    {
        try
        {
            // Under Windows conventions, a class key whose URL Protocol value exists marks a
            // registered URL scheme handler.
            using var key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("whatsapp");
            return key?.GetValue("URL Protocol") is not null;
        }
        catch (Exception)
        {
            // Any registry error is treated as not installed, so the web link is used.
            return false;
        }
    }

    private static bool TryOpen(string link)
    {
        try
        {
            // UseShellExecute must be true so the link goes to the default handler instead of
            // being started as an executable; it defaults to false on .NET Core and later.
            Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
            return true;
        }
        catch (Exception)
        {
            // Any start failure is reported as false so the caller can fall back.
            return false;
        }
    }

    [RelayCommand]
    private async Task ReopenDay()
    {
        var date = DateOnly.FromDateTime(EodDate);
        var reason = await Ui.ShowAsync<string?>(new PromptDialogVm(L.F("Eod.ReopenTitle", Fmt.Date(date)), L.T("Common.Reason")));
        // A blank or whitespace reason cancels the reopen.
        if (string.IsNullOrWhiteSpace(reason)) return;
        try
        {
            var (done, _) = await Ui.WithApprovalAsync(token => _eod.ReopenDayAsync(date, reason, token), Fmt.Date(date), reason);
            if (!done) return;
            Ui.Toast(L.T("Eod.Reopened"), ToastKind.Success);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            await Ui.ShowErrorAsync(ex);
        }
    }

    [RelayCommand]
    private async Task CloseDay()
    {
        var date = DateOnly.FromDateTime(EodDate);
        // Marked danger, and cancelling stops before notes are asked for.
        if (!await Ui.ConfirmAsync(L.T("Eod.Title"), L.F("Eod.Confirm", Fmt.Date(date)), danger: true)) return;
        // Required is true, and a null result from the dialog cancels.
        var notes = await Ui.ShowAsync<string?>(new PromptDialogVm(L.T("Eod.Title"), L.T("Common.Notes"), required: true));
        if (notes is null) return;
        try
        {
            var (done, close) = await Ui.WithApprovalAsync(token => _eod.CloseDayAsync(date, notes, token), Fmt.Date(date));
            if (done)
            {
                Ui.Toast(L.T("Eod.Done"), ToastKind.Success);
                // The reload comes first so Closes holds the new close before the owner report is
                // sent.
                await LoadAsync();
                // A null close skips the owner report while the success toast still stands.
                if (close is not null) await SendOwnerReportAsync(close, automatic: true);
            }
        }
        catch (Exception ex)
        {
            await Ui.ShowErrorAsync(ex);
        }
    }

    [RelayCommand]
    private async Task PrintShift(CashShift shift)
    {
        // Prints the shift passed from a row, which need not be the open shift.
        var result = await _print.PrintShiftReportAsync(shift.Id);
        Ui.Toast(result.Success ? L.T("Cash.ReportPrinted") : L.T(result.ErrorKey ?? "Err.Printer.Failed"), result.Success ? ToastKind.Success : ToastKind.Error);
    }

    /// <summary>
    /// Adds one money row to EodLines with the localized label and optional emphasis and style.
    /// </summary>
    private void AddEodLine(string key, decimal v, bool strong = false, string? kind = null) => EodLines.Add(new SummaryLineVm(L.T(key), Fmt.Money(v), strong, kind));
}
