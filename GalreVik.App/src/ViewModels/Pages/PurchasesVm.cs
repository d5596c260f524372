/*
 * Backs three purchasing screens: a list of supplier returns, a supplier list with an edit form,
 * and a supplier statement dialog. Both list pages set up their grid through Columns, load rows
 * from IPurchasingService in FetchAsync, and add toolbar or selection actions only when the user
 * has the matching permission. A create or save action reloads the page only when Ui.ShowAsync
 * returns true. The statement dialog gets only a supplier id and loads itself in the background,
 * merging invoices, payments, returns and receipts into one list with the newest first.
 */
using System.Collections.ObjectModel;
using GalreVik.App.Infrastructure;
using GalreVik.Application;
using GalreVik.Application.Common;
using GalreVik.Application.Purchasing;
using GalreVik.Application.Security;
using GalreVik.Domain.Purchasing;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;

namespace GalreVik.App.ViewModels.Pages;

public sealed class PurchaseReturnsVm : ListPageVm<PurchaseReturn>
{
    private readonly IPurchasingService _purchasing;

    public PurchaseReturnsVm(IPurchasingService purchasing, IAuthorizationService authz)
    {
        _purchasing = purchasing;
        Columns.Add(Col("Col.Number", x => x.Number, 100, false, CellAlign.Start, null, true));
        Columns.Add(Col("Col.Date", x => Fmt.Date(x.Date), 100));
        Columns.Add(Col("Col.Supplier", x => L.Name(x.SupplierName, x.SupplierNameAr), star: true));
        Columns.Add(Col("Pur.Invoice", x => x.PurchaseInvoiceNumber, 100));
        // Each line shows as name, quantity and unit, and lines are joined with an Arabic comma,
        // so a return with no lines shows an empty cell.
        Columns.Add(Col("Col.Items", x => string.Join("، ", x.Lines.Select(l => $"{l.ItemName} {Fmt.Qty(l.Quantity)} {l.UnitCode}")), star: true));
        Columns.Add(Col("Col.Reason", x => x.Reason, 160));
        Columns.Add(Col("Col.Total", x => Fmt.Money(x.Total), 100, false, CellAlign.End));
        // The create action is added only with purchasing.manage, and the list reloads only after
        // a create that returns true.
        if (authz.Has("purchasing.manage"))
            Action("Pur.NewReturn", "\uE710", async () => { if (await Ui.ShowAsync(await PurchaseDocDialogVm.CreateAsync(PurchaseDocKind.Return)) is true) await LoadAsync(); });
    }
    public override string TitleKey => "Pur.Returns";
    protected override async Task<IEnumerable<PurchaseReturn>> FetchAsync() => await _purchasing.GetReturnsAsync();
}

public sealed class SuppliersVm : ListPageVm<Supplier>
{
    private readonly IPurchasingService _purchasing;
    private readonly IAuthorizationService _authz;

    public SuppliersVm(IPurchasingService purchasing, IAuthorizationService authz)
    {
        _purchasing = purchasing;
        _authz = authz;
        Columns.Add(Col("Col.Name", x => L.Name(x.NameEn, x.NameAr), star: true));
        Columns.Add(Col("Supp.Contact", x => x.ContactPerson, 140));
        Columns.Add(Col("Col.Phone", x => x.Phone, 120, false, CellAlign.Start, null, true));
        Columns.Add(Col("Col.Email", x => x.Email, 180));
        // The status text and the row kind both follow IsActive, the same flag that IsMuted uses
        // below.
        Columns.Add(Col("Col.Status", x => L.T(x.IsActive ? "Common.Active" : "Common.Inactive"), 100, badge: x => x.IsActive ? "Ok" : "Muted"));
        // Add and Edit need suppliers.manage, but every user gets the statement action.
        if (authz.Has("suppliers.manage"))
        {
            Action("Supp.Add", "\uE710", () => EditAsync(new Supplier()));
            SelectionAction("Common.Edit", "\uE70F", EditAsync);
        }
        SelectionAction("Supp.Statement", "\uE8A5", x => Ui.ShowAsync(new SupplierStatementDialogVm(x.Id)));
    }
    public override string TitleKey => "Nav.Suppliers";
    protected override async Task<IEnumerable<Supplier>> FetchAsync() => await _purchasing.GetSuppliersAsync(true);
    protected override bool IsMuted(Supplier item) => !item.IsActive;

    public override async Task LoadAsync(object? parameter = null)
    {
        // The base load runs first so that Rows is filled before the search. A Guid parameter
        // selects the row with that Id, and if no row matches, SelectedRow becomes null.
        await base.LoadAsync(parameter);
        if (parameter is Guid id) SelectedRow = Rows.FirstOrDefault(r => ((Supplier)r.Item).Id == id);
    }

    protected override async Task EditAsync(Supplier s)
    {
        // Without suppliers.manage this shows the statement for s in place of the form and
        // returns.
        if (!_authz.Has("suppliers.manage")) { await Ui.ShowAsync(new SupplierStatementDialogVm(s.Id)); return; }
        var f = new FormVm();
        var en = f.Add(new TextFieldVm { Label = L.T("Common.NameEn"), Value = s.NameEn, LeftToRight = true });
        var ar = f.Add(new TextFieldVm { Label = L.T("Common.NameAr"), Value = s.NameAr });
        var contact = f.Add(new TextFieldVm { Label = L.T("Supp.Contact"), Value = s.ContactPerson ?? "" });
        var phone = f.Add(new TextFieldVm { Label = L.T("Col.Phone"), Value = s.Phone ?? "", LeftToRight = true });
        var email = f.Add(new TextFieldVm { Label = L.T("Col.Email"), Value = s.Email ?? "", LeftToRight = true });
        var address = f.Add(new TextFieldVm { Label = L.T("Col.Address"), Value = s.Address ?? "" });
        var notes = f.Add(new TextFieldVm { Label = L.T("Common.Notes"), Value = s.Notes ?? "", Span = 2, Multiline = true, MaxLength = 1000 });
        var active = f.Add(new BoolFieldVm { Label = L.T("Common.Active"), Value = s.IsActive });
        // The title is Supp.Add only when both names are empty: "" and "" give 0 + 0 = 0, and any
        // name text gives Supp.Edit. The list reloads only when the dialog returns true.
        if (await Ui.ShowAsync(new FormDialogVm(L.T(s.NameEn.Length + s.NameAr.Length == 0 ? "Supp.Add" : "Supp.Edit"), f, () =>
        {
            // Field values go into updated, the result of Json.Clone(s), not into s. The names use
            // Value.Trim(), while the other text fields use Trimmed.
            var updated = Json.Clone(s);
            updated.NameEn = en.Value.Trim(); updated.NameAr = ar.Value.Trim();
            updated.ContactPerson = contact.Trimmed; updated.Phone = phone.Trimmed; updated.Email = email.Trimmed;
            updated.Address = address.Trimmed; updated.Notes = notes.Trimmed; updated.IsActive = active.Value;
            return _purchasing.SaveSupplierAsync(updated);
        })) is true) await LoadAsync();
    }
}

/// <summary>
/// One statement row, all preformatted text, with Kind holding the tag chosen for each document
/// type.
/// </summary>
public sealed record StatementLineVm(string Date, string Document, string Description, string Amount, string Kind);

public sealed partial class SupplierStatementDialogVm : DialogVm
{
    public ObservableCollection<StatementLineVm> Lines { get; } = new();
    /// <summary>
    /// The toolkit generates Invoiced, Paid, Returns and Balance from these fields, and they stay
    /// empty strings until LoadAsync succeeds.
    /// </summary>
    [ObservableProperty] private string _invoiced = "", _paid = "", _returns = "", _balance = "";

    public SupplierStatementDialogVm(Guid supplierId)
    {
        Title = L.T("Supp.Statement");
        // The load is started without being awaited. Its exceptions are caught inside LoadAsync
        // and set on Error.
        _ = LoadAsync(supplierId);
    }

    public override double DialogWidth => 820;

    private async Task LoadAsync(Guid id)
    {
        try
        {
            var s = await Ui.Services.GetRequiredService<IPurchasingService>().GetStatementAsync(id);
            Title = L.F("Supp.StatementOf", L.Name(s.Supplier.NameEn, s.Supplier.NameAr));
            Invoiced = Fmt.MoneySymbol(s.Invoiced);
            Paid = Fmt.MoneySymbol(s.Paid);
            Returns = Fmt.MoneySymbol(s.Returns);
            Balance = Fmt.MoneySymbol(s.Balance);
            // Each entry keeps its DateOnly next to the formatted row, so the sort uses the real
            // date and not the display text.
            var list = new List<(DateOnly Date, StatementLineVm Line)>();
            foreach (var inv in s.Invoices)
            {
                list.Add((inv.Date, new StatementLineVm(Fmt.Date(inv.Date), inv.Number,
                    L.T("Pur.Invoice") + " " + inv.SupplierInvoiceNumber + (inv.IsCancelled ? " — " + L.T("Common.Cancelled") : ""),
                    Fmt.Money(inv.Total), inv.IsCancelled ? "Muted" : "Info")));
                // A payment sits under its invoice, uses the invoice number as its document, and
                // shows its amount with a leading minus.
                foreach (var p in inv.Payments)
                    list.Add((p.Date, new StatementLineVm(Fmt.Date(p.Date), inv.Number,
                        $"{L.T("Pur.Payment")} {p.Method} {p.Reference}", "-" + Fmt.Money(p.Amount), "Ok")));
            }
            foreach (var r in s.ReturnsList)
                list.Add((r.Date, new StatementLineVm(Fmt.Date(r.Date), r.Number,
                    L.T("Pur.Return") + ": " + r.Reason, "-" + Fmt.Money(r.Total), "Purple")));
            foreach (var g in s.Receipts)
                list.Add((g.Date, new StatementLineVm(Fmt.Date(g.Date), g.Number,
                    L.T("Pur.GoodsReceived"), Fmt.Money(g.Total), "Muted")));
            // OrderByDescending is a stable sort, so entries on the same day keep the order they
            // were added: an invoice before its payments, then returns, then receipts. A payment
            // made two days after its invoice is listed above it.
            foreach (var l in list.OrderByDescending(x => x.Date)) Lines.Add(l.Line);
        }
        catch (Exception ex) { Error = Ui.ErrorText(ex); }
    }
}
