/*
 * Builds three date-range reports inside the nested Ctx helper: cash shifts, inventory movements
 * and waste records. Each method queries the store for records whose BusinessDate lies between
 * from and to, both bounds included. It creates a result with a fixed column set through New,
 * then adds one row per record, newest first. The values in each row must stay in the same order
 * as the columns passed to New.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Domain.Cash;
using GalreVik.Domain.Common;
using GalreVik.Domain.Inventory;

namespace GalreVik.Application.Reports;
public sealed partial class ReportService : IReportService
{
    private sealed partial class Ctx
    {
        public async Task<ReportResult> CashSessions()
        {
            // A shift dated exactly from or exactly to is included.
            var shifts = await core.Store.QueryAsync<CashShift>(s => s.BusinessDate >= from && s.BusinessDate <= to);
            // Variance is the only column here whose third argument is true.
            var r = New(new ReportColumn("Col.Number",ColumnKind.Text,false),new ReportColumn("Col.Terminal",ColumnKind.Text,false),new ReportColumn("Col.OpenedBy",ColumnKind.Text,false),
                        new ReportColumn("Col.Opened",ColumnKind.DateTime,false),new ReportColumn("Col.Closed",ColumnKind.DateTime,false),new ReportColumn("Col.OpeningCash",ColumnKind.Money,false),
                        new ReportColumn("Col.ExpectedCash",ColumnKind.Money,false),new ReportColumn("Col.CountedCash",ColumnKind.Money,false),new ReportColumn("Col.Variance",ColumnKind.Money,true));
            // A null Variance is written as 0, so every row still has nine cells.
            foreach (var s in shifts.OrderByDescending(x => x.OpenedAt))
                r.Rows.Add([s.Number, s.TerminalName, s.OpenedByName, s.OpenedAt, s.ClosedAt, s.OpeningCash, s.ExpectedCash, s.CountedCash, s.Variance ?? 0]);
            return r;
        }

        public async Task<ReportResult> Movements()
        {
            var moves = await core.Store.QueryAsync<InventoryTransaction>(m => m.BusinessDate >= from && m.BusinessDate <= to);
            var r = New(new ReportColumn("Col.DateTime",ColumnKind.DateTime,false),new ReportColumn("Col.Item",ColumnKind.Text,false),new ReportColumn("Col.Type",ColumnKind.Text,false),
                        new ReportColumn("Col.Quantity",ColumnKind.Number,false),new ReportColumn("Col.UnitCost",ColumnKind.Money,false),new ReportColumn("Col.Value",ColumnKind.Money,true),
                        new ReportColumn("Col.Balance",ColumnKind.Number,false),new ReportColumn("Col.Reference",ColumnKind.Text,false),new ReportColumn("Col.User",ColumnKind.Text,false));
            // Ordering runs before Take, so when more than 5000 movements match, only the 5000
            // most recently created are listed. Type becomes a key prefixed with
            // "Enum.StockMovementType." rather than the enum value itself. Value is Quantity times
            // UnitCost rounded to _d places, for example 4 × 2.50 gives 10.00. Reference number
            // and reason are joined with a space and trimmed, so an empty part leaves no stray
            // space.
            foreach (var m in moves.OrderByDescending(x => x.CreatedAt).Take(5000))
                r.Rows.Add([m.CreatedAt,m.ItemName,"Enum.StockMovementType." + m.Type,
                             m.Quantity,m.UnitCost,Money.Round(m.Quantity*m.UnitCost,_d),
                             m.BalanceAfter,(m.ReferenceNumber + " " + m.Reason).Trim(),m.UserName]);
            return r;
        }

        public async Task<ReportResult> Waste()
        {
            var waste = await core.Store.QueryAsync<WasteRecord>(w => w.BusinessDate >= from && w.BusinessDate <= to);
            // ToDictionary throws if two waste reasons share a code.
            var reasons = core.Pos.WasteReasons.ToDictionary(x => x.Code, LocalName);
            var r = New(new ReportColumn("Col.Date",ColumnKind.Date,false),new ReportColumn("Col.Number",ColumnKind.Text,false),new ReportColumn("Col.Item",ColumnKind.Text,false),
                        new ReportColumn("Col.Quantity",ColumnKind.Number,false),new ReportColumn("Col.Unit",ColumnKind.Text,false),new ReportColumn("Col.Reason",ColumnKind.Text,false),
                        new ReportColumn("Col.Employee",ColumnKind.Text,false),new ReportColumn("Col.Cost",ColumnKind.Money,true));
            // Rows are sorted by CreatedAt although the date column shows BusinessDate. A reason
            // code that is missing from the dictionary is shown as the raw code.
            foreach (var w in waste.OrderByDescending(x => x.CreatedAt))
                r.Rows.Add([w.BusinessDate,w.Number,w.ItemName,w.Quantity,w.UnitCode,
                            reasons.GetValueOrDefault(w.ReasonCode, w.ReasonCode),w.EmployeeName,w.EstimatedCost]);
            return r;
        }
    }
}
