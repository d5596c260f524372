/*
 * Lists the formatting categories a report column can carry.
 */
namespace GalreVik.Application.Reports;

/// <summary>How a report column's values are formatted.</summary>
public enum ColumnKind
{
    Text,
    Integer,
    Number,
    Money,
    Percent,
    Date,
    DateTime,
}
