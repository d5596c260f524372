/*
 * Lets a report builder add a row by listing its cells: Rows.Add(name, qty, amount).
 */
namespace GalreVik.Application.Reports;

public static class ReportRows
{
    public static void Add(this List<object?[]> rows, params object?[] cells) => rows.Add(cells);
}
