/*
 * Builds two report tables from store queries and from data the enclosing context already holds in
 * from, to, _orders, _sold and _refunds. The employee table matches every activity source to a
 * user by id and keeps one row per active user. The expense table groups non-cancelled expenses in
 * the range by category.
 */
using GalreVik.Application.Common;
using GalreVik.Domain.Audit;
using GalreVik.Domain.Cash;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Security;

namespace GalreVik.Application.Reports;

public sealed partial class ReportService : IReportService
{
    private sealed partial class Ctx
    {
        public async Task<ReportResult> EmployeesAsync()
        {
            var users = await core.Store.QueryAsync<User>(null, default);
            var drawerOpenings = await core.Store.QueryAsync<CashTransaction>(c =>
                   c.BusinessDate >= from && c.BusinessDate <= to && c.Type == CashTransactionType.DrawerOpen, default);
            // Audit logs carry only a timestamp, so the range runs from the start of the first
            // business day to the end of the last one, using the configured day-start hour.
            var (start, _) = BusinessCalendar.Range(from, core.Pos.BusinessDayStartHour);
            var (_, end) = BusinessCalendar.Range(to, core.Pos.BusinessDayStartHour);
            var authorized = await core.Store.QueryAsync<AuditLog>(a =>
                a.Action == "ManagerAuthorization" && a.Timestamp >= start && a.Timestamp < end, default);
            // Voided items come from all of _orders, not only _sold, so a void still counts toward
            // its authorizer when the order is not counted as sold.
            var voidedItems = _orders.SelectMany(o => o.Items).Where(i => i.Status == OrderLineStatus.Voided).ToList();
            var result = New(new ReportColumn("Col.Employee", ColumnKind.Text, false), new ReportColumn("Col.Orders", ColumnKind.Integer, true),
                new ReportColumn("Col.Total", ColumnKind.Money, true), new ReportColumn("Col.Discounts", ColumnKind.Money, true),
                new ReportColumn("Col.Voids", ColumnKind.Integer, true), new ReportColumn("Col.Refunds", ColumnKind.Money, true),
                new ReportColumn("Col.DrawerOpenings", ColumnKind.Integer, true), new ReportColumn("Col.Authorizations", ColumnKind.Integer, true));
            foreach (var u in users.OrderBy(u => u.FullName))
            {
                // An order is counted once when one user is both cashier and seller, and once for
                // each user when they differ.
                var sold = _sold.Where(o => o.CashierId == u.Id || o.WaiterId == u.Id).ToList();
                var row = new object[] {u.FullName, sold.Count, sold.Sum(o => o.Total), sold.Sum(o => o.ItemDiscountTotal + o.OrderDiscountTotal),
                    voidedItems.Count(i => i.VoidAuthorizedBy == u.Id),
                    _refunds.Where(r => r.AuthorizedBy == u.Id).Sum(r => r.Amount),
                    drawerOpenings.Count(t => t.UserId == u.Id),
                    authorized.Count(a => a.UserId == u.Id)};
                // Counts are int and sums are decimal, so both zero forms are tested; a user with
                // only one drawer opening is still listed.
                if (row.Skip(1).Any(v => v is not 0 and not 0m)) result.Rows.Add(row);
            }
            return result;
        }

        public async Task<ReportResult> ExpensesAsync()
        {
            var list = await core.Store.QueryAsync<Expense>(e =>
                   e.Date >= from && e.Date <= to && !e.IsCancelled, default);
            var categories = core.Pos.ExpenseCategories.ToDictionary(c => c.Code, LocalName);
            var result = NewChart(0, 2, new ReportColumn("Col.Category", ColumnKind.Text, false),
                new ReportColumn("Col.Count", ColumnKind.Integer, true), new ReportColumn("Col.Amount", ColumnKind.Money, true),
                new ReportColumn("Col.Share", ColumnKind.Percent, false));
            decimal total = list.Sum(e => e.Amount);
            // Categories missing from the configured list show their raw key; groups are ordered
            // by total amount, largest first.
            foreach (var g in list.GroupBy(e => e.CategoryCode).OrderByDescending(g => g.Sum(e => e.Amount)))
                result.Rows.Add([categories.GetValueOrDefault(g.Key, g.Key), g.Count(), g.Sum(e => e.Amount),
                    Pct(g.Sum(e => e.Amount), total)]);
            return result;
        }
    }
}
