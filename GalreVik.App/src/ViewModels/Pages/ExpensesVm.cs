/*
 * Lists the expenses of the date range in its filter and reloads whenever the filter changes.
 * Users holding "expenses.manage" can record an expense through a form dialog, with an optional
 * employee and an optional attached file the service copies in, and cancel the selected expense
 * with a reason; cancelled expenses stay in the list, muted. The list reloads only after a
 * successful save or cancel.
 */
using GalreVik.App.Infrastructure;
using GalreVik.App.ViewModels.Dialogs;
using GalreVik.Application.Cash;
using GalreVik.Application.Common;
using GalreVik.Application.Security;
using GalreVik.Domain.Cash;
using GalreVik.Domain.Common;
using GalreVik.Domain.Settings;

namespace GalreVik.App.ViewModels.Pages;

public sealed class ExpensesVm : ListPageVm<Expense>
{
    private readonly IExpenseService _expenses;
    private readonly ISettingsService _settings;

    public DateRangeFilterVm Filter { get; }
    public override object? FilterContent => Filter;

    public ExpensesVm(IExpenseService expenses, ISettingsService settings, IAuthorizationService authz)
    {
        _expenses = expenses;
        _settings = settings;
        Filter = new DateRangeFilterVm(() => LoadAsync(), 30);

        Columns.Add(Col("Col.Date", e => Fmt.Date(e.Date), 100));
        Columns.Add(Col("Col.Number", e => e.Number, 110, mono: true));
        Columns.Add(Col("Col.Category", e => Category(e.CategoryCode), 150));
        Columns.Add(Col("Col.Description", e => e.Description, 0, true));
        Columns.Add(Col("Col.Reference", e => e.Reference, 120));
        Columns.Add(Col("Col.Employee", e => e.EmployeeName, 130));
        Columns.Add(Col("Col.Amount", e => Fmt.Money(e.Amount), 100, align: CellAlign.End));
        Columns.Add(Col("Col.Status", e => e.IsCancelled ? L.T("Common.Cancelled") : "", 100,
            badge: e => e.IsCancelled ? "Muted" : null));

        if (authz.Has("expenses.manage"))
        {
            Action("Exp.Add", "\uE710", AddAsync, true);
            SelectionAction("Common.Cancel", "\uE711", async e =>
            {
                var reason = await Ui.ShowAsync<string?>(new PromptDialogVm(L.T("Common.Cancel"), L.T("Common.Reason")));
                // A blank or dismissed prompt does nothing.
                if (string.IsNullOrWhiteSpace(reason)) return;
                if (await RunAsync(() => _expenses.CancelAsync(e.Id, reason))) await LoadAsync();
            });
        }
    }

    public override string TitleKey => "Nav.Expenses";

    protected override async Task<IEnumerable<Expense>> FetchAsync() =>
        await _expenses.GetAsync(Filter.FromDate, Filter.ToDate);

    protected override bool IsMuted(Expense item) => item.IsCancelled;

    /// <summary>The category's name; a code no longer in the settings is shown as-is.</summary>
    private string Category(string code)
    {
        LocalText? c = _settings.Current<PosSettings>().ExpenseCategories.FirstOrDefault(x => x.Code == code);
        return c is null ? code : L.Name(c.NameEn, c.NameAr);
    }

    private async Task AddAsync()
    {
        var form = new FormVm();
        var category = form.Add(new ChoiceFieldVm { Label = L.T("Col.Category"), Required = true })
            .With(_settings.Current<PosSettings>().ExpenseCategories.Where(c => c.IsActive)
                .Select(c => new Option(c.Code, L.Name(c.NameEn, c.NameAr))));
        var amount = form.Add(new NumberFieldVm { Label = L.T("Col.Amount"), Required = true, IsMoney = true });
        var date = form.Add(new DateFieldVm { Label = L.T("Col.Date"), Required = true, Value = Ui.BusinessToday });
        var description = form.Add(new TextFieldVm { Label = L.T("Col.Description"), Span = 2 });
        var reference = form.Add(new TextFieldVm { Label = L.T("Col.Reference"), LeftToRight = true });
        // The optional employee the expense concerns; the service fills in the name.
        var users = await Ui.Services.GetRequiredServiceSafe<IUserService>().GetActiveUsersAsync();
        var employee = form.Add(new ChoiceFieldVm { Label = L.T("Col.Employee") })
            .With([new Option(null, L.T("Common.None")),
                   .. users.OrderBy(u => u.FullName).Select(u => new Option(u.Id, u.DisplayName(L.IsArabic)))]);
        var drawer = form.Add(new BoolFieldVm { Label = L.T("Exp.FromDrawer") });
        var file = form.Add(new FileFieldVm { Label = L.T("Exp.Attachment"), Span = 2,
            Filter = "Images, PDF|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.pdf" });
        // Only an explicit true result, from a successful save, triggers a reload.
        if (await Ui.ShowAsync(new FormDialogVm(L.T("Exp.Add"), form, () => _expenses.CreateAsync(new Expense
            {
                CategoryCode = category.Get<string>() ?? "",
                Amount = amount.Value,
                Date = date.DateValue ?? DateOnly.FromDateTime(Ui.BusinessToday),
                Description = description.Trimmed,
                Reference = reference.Trimmed,
                PaidFromDrawer = drawer.Value,
                EmployeeId = employee.Get<Guid?>(),
            }, file.Path), width: 560)) is true)
            await LoadAsync();
    }
}
