/*
 * Lists customers as a table page with columns for contact, default address, order count, spend
 * and last order date, plus a points column only when loyalty is enabled. Which actions appear
 * depends on the user's permissions. Add and edit need customers.manage, history is open to
 * everyone, and adjusting points needs loyalty enabled as well as loyalty.manage. Any dialog that
 * reports success triggers a full reload through LoadAsync, which fetches again from the customer
 * service.
 */
using GalreVik.App.Infrastructure;
using GalreVik.Application.Customers;
using GalreVik.Application.Common;
using GalreVik.Application.Security;
using GalreVik.Domain.Customers;
using GalreVik.Domain.Settings;

namespace GalreVik.App.ViewModels.Pages;

public sealed class CustomersVm : ListPageVm<Customer>
{
    private readonly ICustomerService _customers;
    private readonly IAuthorizationService _authz;
    /// <summary>
    /// Read once when the page is built, so a settings change only affects the columns and actions
    /// of a new instance.
    /// </summary>
    private readonly bool _loyalty;

    public CustomersVm(ICustomerService customers, IAuthorizationService authz,
                       ISettingsService settings)
    {
        _customers = customers;
        _authz = authz;
        _loyalty = settings.Current<LoyaltySettings>().Enabled;

        Columns.Add(Col("Col.Name", c => c.Name));
        Columns.Add(Col("Col.Phone", c => c.Phone, 120, mono: true));
        // Shows the address flagged as default, formatted per the UI language; a customer without
        // one gets an empty cell.
        Columns.Add(Col("Col.Address", c => c.Addresses.FirstOrDefault(a => a.IsDefault)
            ?.Format(L.IsArabic)));
        Columns.Add(Col("Cust.Orders", c => c.OrderCount.ToString(), 80, align: CellAlign.Center));
        Columns.Add(Col("Cust.TotalSpent", c => Fmt.Money(c.TotalSpent), 110, align: CellAlign.End));
        Columns.Add(Col("Cust.LastOrder", c => c.LastOrderAt is { } d ? Fmt.Date(d) : "", 100));
        if (_loyalty)
            Columns.Add(Col("Cust.Points", c => c.LoyaltyPoints.ToString(), 80, align: CellAlign.End));

        if (authz.Has("customers.manage"))
        {
            Action("Cust.Add", "\uE710", () => EditAsync(new Customer()));
            SelectionAction("Common.Edit", "\uE70F", EditAsync);
        }
        SelectionAction("Cust.History", "\uE81C",
            c => ViewModelBase.Ui.ShowAsync(new CustomerHistoryDialogVm(c)));
        if (_loyalty && authz.Has("loyalty.manage"))
            SelectionAction("Cust.AdjustPoints", "\uE734", AdjustPointsAsync);
    }

    public override string TitleKey => "Nav.Customers";
    protected override async Task<IEnumerable<Customer>> FetchAsync() =>
        await _customers.SearchAsync();

    public override async Task LoadAsync(object? parameter = null)
    {
        await base.LoadAsync(parameter);
        // A customer id parameter selects that customer's row.
        if (parameter is Guid id)
            SelectedRow = Rows.FirstOrDefault(r => ((Customer)r.Item).Id == id);
    }

    protected override async Task EditAsync(Customer c)
    {
        // Without customers.manage the user gets the read-only history dialog instead of the
        // editor.
        if (!_authz.Has("customers.manage"))
        {
            await ViewModelBase.Ui.ShowAsync(new CustomerHistoryDialogVm(c));
            return;
        }
        // Only a true result reloads; a cancel or a null result leaves the list as it is.
        if (await ViewModelBase.Ui.ShowAsync(new CustomerEditorVm(c)) is true) await LoadAsync();
    }

    private async Task AdjustPointsAsync(Customer c)
    {
        // This negative lower bound lets the change deduct points, and Decimals 0 keeps the value
        // whole before the int cast.
        const int loyaltyMinPoints = -1_000_000;
        var form = new FormVm();
        var points = form.Add(new NumberFieldVm { Label = L.T("Cust.PointsChange"),
            Hint = L.T("Cust.PointsHint"), Required = true, Min = loyaltyMinPoints, Decimals = 0 });
        var note = form.Add(new TextFieldVm { Label = L.T("Common.Reason"), Required = true });
        // The title shows the name and the current balance. The adjustment is handed to the dialog
        // as a delegate rather than called here, and the list reloads only when the dialog returns
        // true.
        if (await ViewModelBase.Ui.ShowAsync(new FormDialogVm(L.F("Cust.PointsOf", c.Name, c.LoyaltyPoints),
                form, () => _customers.AdjustPointsAsync(c.Id, (int)points.Value, note.Value))) is true)
            await LoadAsync();
    }
}
