/*
 * Builds four report tables for the business-date range from..to. Each method queries the store
 * for one record type, shapes one row per record or per group, and returns a ReportResult whose
 * columns carry a label key, a kind and an optional total flag. Attendance and DriverPerf build
 * chart results through NewChart and aggregate per employee or driver. AttendanceDetail and
 * DrawerOpeningsAsync list single records, newest first. Text cells hold keys such as
 * "Common.Yes" or enum-based keys.
 */
using GalreVik.Domain.Cash;
using GalreVik.Domain.Customers;
using GalreVik.Domain.Staff;

namespace GalreVik.Application.Reports;

public sealed partial class ReportService
{
    private sealed partial class Ctx
    {
        public async Task<ReportResult> Attendance()
        {
            var records = await core.Store.QueryAsync<AttendanceRecord>(a => a.BusinessDate >= from && a.BusinessDate <= to);
            // The clock is read once, so every HoursWorked call in this report measures open
            // records against the same instant. The ordering and the row totals therefore agree.
            var now = core.Clock.Now;
            var result = NewChart(0, 2,
                new ReportColumn("Col.Employee", ColumnKind.Text), new ReportColumn("Col.Days", ColumnKind.Integer),
                new ReportColumn("Col.Hours", ColumnKind.Number, Sum: true), new ReportColumn("Col.FirstIn", ColumnKind.DateTime),
                new ReportColumn("Col.LastOut", ColumnKind.DateTime), new ReportColumn("Col.OnDutyNow", ColumnKind.Text));

            // Employees are ordered by total hours, largest first. The row recomputes the same sum
            // with the same now.
            foreach (var group in records.GroupBy(r => r.UserId).OrderByDescending(g => g.Sum(x => x.HoursWorked(now))))
            {
                var first = group.First();
                // The display name comes from the group's first record only.
                var name = first.DisplayName(arabic);
                // Days counts distinct business dates, so shifts on the 3rd, the 3rd and the 4th
                // give 2. OnDutyNow is yes if any record in the group is still open.
                result.Rows.Add(new object[] { name, group.Select(a => a.BusinessDate).Distinct().Count(), group.Sum(a => a.HoursWorked(now)), group.Min(a => a.ClockIn), group.Max(a => a.ClockOut), group.Any(a => a.IsOpen) ? "Common.Yes" : "Common.No" });
            }

            return result;
        }

        public async Task<ReportResult> AttendanceDetail()
        {
            var records = await core.Store.QueryAsync<AttendanceRecord>(a => a.BusinessDate >= from && a.BusinessDate <= to);
            var now = core.Clock.Now;
            var result = New(new ReportColumn("Col.Date", ColumnKind.Date), new ReportColumn("Col.Employee", ColumnKind.Text), new ReportColumn("Col.ClockIn", ColumnKind.DateTime), new ReportColumn("Col.ClockOut", ColumnKind.DateTime), new ReportColumn("Col.Hours", ColumnKind.Number, Sum: true), new ReportColumn("Col.Method", ColumnKind.Text));
            // The method cell is the key "Enum.AuthMethod." followed by the clock-in method's
            // name.
            foreach (var record in records.OrderByDescending(a => a.ClockIn)) result.Rows.Add(new object[] { record.BusinessDate, record.DisplayName(arabic), record.ClockIn, record.ClockOut, record.HoursWorked(now), "Enum.AuthMethod." + record.ClockInMethod });
            return result;
        }

        public async Task<ReportResult> DriverPerf()
        {
            var deliveries = await core.Store.QueryAsync<Delivery>(d => d.BusinessDate >= from && d.BusinessDate <= to);
            var result = NewChart(0, 2,
                new ReportColumn("Col.Driver", ColumnKind.Text), new ReportColumn("Col.Count", ColumnKind.Integer, Sum: true),
                new ReportColumn("Col.Delivered", ColumnKind.Integer, Sum: true), new ReportColumn("Col.Cancelled", ColumnKind.Integer, Sum: true),
                new ReportColumn("Col.Fees", ColumnKind.Money, Sum: true), new ReportColumn("Col.AvgMinutes", ColumnKind.Number));
            // Drivers are ordered by their total number of deliveries, and cancelled ones are
            // included in that count.
            foreach (var group in deliveries.GroupBy(d => d.DriverName).OrderByDescending(g => g.Count()))
            {
                var done = group.Where(d => d.DeliveredAt != null).ToList();
                // Only delivered records, timed from AssignedAt, are averaged. For example, 30 and
                // 45 minutes give 37.5. An empty set yields 0, because Average would throw on an
                // empty sequence.
                var avg = done.Count == 0 ? 0 : Math.Round((decimal)done.Average(d => (d.DeliveredAt!.Value - d.AssignedAt!.Value).TotalMinutes), 1);
                // Fees are summed over delivered records only, using the same filter as done.
                result.Rows.Add(new object[] { group.Key, group.Count(), done.Count, group.Count(d => d.Status == DeliveryStatus.Cancelled), group.Where(d => d.DeliveredAt != null).Sum(d => d.Fee), avg });
            }
            return result;
        }

        public async Task<ReportResult> DrawerOpeningsAsync()
        {
            var movements = await core.Store.QueryAsync<CashTransaction>(c => c.BusinessDate >= from && c.BusinessDate <= to && c.Type == CashTransactionType.DrawerOpen);
            var result = New(new ReportColumn("Col.DateTime", ColumnKind.DateTime), new ReportColumn("Col.Type", ColumnKind.Text), new ReportColumn("Col.Employee", ColumnKind.Text), new ReportColumn("Col.AuthorizedBy", ColumnKind.Text), new ReportColumn("Col.Reason", ColumnKind.Text), new ReportColumn("Col.Amount", ColumnKind.Money, Sum: true));
            // The type cell key is "Enum.CashTransactionType." followed by the movement type's
            // name.
            foreach (var movement in movements.OrderByDescending(c => c.CreatedAt)) result.Rows.Add(new object[] { movement.CreatedAt, "Enum." + nameof(CashTransactionType) + "." + movement.Type, movement.UserName, movement.AuthorizedByName, movement.Reason, movement.Amount });
            return result;
        }
    }
}
